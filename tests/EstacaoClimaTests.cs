/*
 * Checks EstacaoDAO.selectEstacao and ClimaDAO.selectClima against the sample data, whose only
 * stations are Cuiabá and Belém in states 51 and 15. The helper Estacoes turns one chosen climate
 * filter into the sixteen sampling and filter arguments that selectEstacao takes, leaving the
 * other seven at their defaults. This way each test varies only the position, the months and the
 * place. Results are compared through the "Estação" column, either row by row or reduced to
 * distinct names when a station matches several months.
 */
using System;
using System.Data;
using System.Linq;
using PERSISTENCIA;
using Utilitarios;
using Xunit;

namespace DAO.Tests
{
    public class EstacaoClimaTests : TesteBanco
    {
        /// <summary>
        /// Eight entries, one per climate quantity, all holding value 0 (Nenhum). The array is
        /// cloned on each call, so setting one position never leaks into later calls.
        /// </summary>
        static readonly Util.Amostragem[] Amostragens = new Util.Amostragem[8];

        /// <summary>EstacaoDAO's long selectEstacao with one climate filter, given by its position
        /// (temp, prec, etp, arm, etr, alt, def, exc), over the months inicio to fim.</summary>
        DataTable Estacoes(int[] geocodigos, string[] nomes, Util.EscalaLocal escala, int inicio, int fim,
            int posicao, Util.Amostragem amostragem, string filtro)
        {
            Util.Amostragem[] a = (Util.Amostragem[])Amostragens.Clone();
            // Unused filters are empty strings, not null.
            string[] f = Enumerable.Repeat(string.Empty, 8).ToArray();
            // A position of -1 leaves all eight at their defaults, which is how the scale tests
            // ask for no climate filter.
            if (posicao >= 0) { a[posicao] = amostragem; f[posicao] = filtro; }
            return new EstacaoDAO(ref persistencia).selectEstacao(geocodigos, nomes, escala, inicio, fim,
                a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7]);
        }

        static object[] Nomes(DataTable estacoes)
        {
            // Distinct collapses the several month rows of one station into one name but keeps the
            // order of first appearance, so the expected arrays depend on the row order the DAO
            // returns.
            return Banco.Coluna(estacoes, "Estação").Distinct().ToArray();
        }

        [Fact]
        public void J9_estacoes_mantidas_ou_descartadas_pelo_clima_do_periodo()
        {
            int[] estados = { 51, 15 };
            // discreta: each month that meets the filter (Cuiabá: 27.6 and 27.9 in September and October)
            DataTable discreta = Estacoes(estados, null, Util.EscalaLocal.Estado, 9, 12, 0, Util.Amostragem.Nenhum, "> 27.5");
            // With discreta each month that qualifies is its own row, so two months give Cuiabá
            // twice.
            Assert.Equal(new object[] { "Cuiabá", "Cuiabá" }, Banco.Coluna(discreta, "Estação"));
            // media: June to August, Cuiabá 24.5 °C, Belém 26.4 °C
            Assert.Equal(new object[] { "Belém" }, Nomes(Estacoes(estados, null, Util.EscalaLocal.Estado, 6, 8, 0, Util.Amostragem.Media, "> 25")));
            // total: January to March, Cuiabá 610 mm, Belém 1220 mm
            Assert.Equal(new object[] { "Belém" }, Nomes(Estacoes(estados, null, Util.EscalaLocal.Estado, 1, 3, 1, Util.Amostragem.Soma, "> 1000")));
            Assert.Equal(new object[] { "Cuiabá" }, Nomes(Estacoes(estados, null, Util.EscalaLocal.Estado, 1, 3, 1, Util.Amostragem.Soma, "< 1000")));
        }

        [Theory]
        [InlineData(2, "> 150", "Cuiabá")]      // etp: Cuiabá 157 in October, Belém at most 140
        [InlineData(3, "< 20", "Cuiabá")]       // arm: Belém at least 24
        [InlineData(4, "< 100", "Cuiabá")]      // etr: Belém at least 110
        [InlineData(5, "> 50", "Belém")]        // alt: Belém 51 in December, Cuiabá at most 47
        [InlineData(6, "> 0", "Cuiabá")]        // def: none in Belém
        [InlineData(7, "> 200", "Belém")]       // exc: Cuiabá at most 81
        public void J9_cada_grandeza_do_clima_filtra_pela_sua_coluna(int posicao, string filtro, string mantida)
        {
            DataTable estacoes = Estacoes(new[] { 51, 15 }, null, Util.EscalaLocal.Estado, 1, 12, posicao, Util.Amostragem.Nenhum, filtro);
            Assert.Equal(new object[] { mantida }, Nomes(estacoes));
        }

        [Theory]
        [InlineData(Util.EscalaLocal.Municipio, 5103403, null, "Cuiabá")]
        [InlineData(Util.EscalaLocal.Microrregiao, 15007, null, "Belém")]
        [InlineData(Util.EscalaLocal.Mesorregiao, 5104, null, "Cuiabá")]
        [InlineData(Util.EscalaLocal.Regiao, 0, "Norte", "Belém")]
        [InlineData(Util.EscalaLocal.Regiao, 0, null, null)]
        public void J9_estacoes_de_cada_escala_sem_filtro_de_clima(Util.EscalaLocal escala, int geocodigo, string nome, string estacao)
        {
            // The region scale is given by name with no geocodes, and the other scales by geocode
            // with no names. The last region case passes a null name and expects no station at
            // all.
            DataTable estacoes = escala == Util.EscalaLocal.Regiao
                ? Estacoes(null, new[] { nome }, escala, 1, 12, -1, 0, null)
                : Estacoes(new[] { geocodigo }, null, escala, 1, 12, -1, 0, null);
            Assert.Equal(estacao == null ? new object[0] : new object[] { estacao }, Banco.Coluna(estacoes, "Estação"));
        }

        [Fact]
        public void J9_sem_lugar_e_sem_filtro_de_clima_vem_todas_as_estacoes()
        {
            Assert.Equal(new object[] { "Belém", "Cuiabá" }, Nomes(Estacoes(null, null, Util.EscalaLocal.Estado, 1, 12, -1, 0, null)));
            // a geocode scale reads the geocodes alone: names without geocodes filter no place
            Assert.Equal(new object[] { "Belém", "Cuiabá" }, Nomes(Estacoes(null, new[] { "Pará" }, Util.EscalaLocal.Estado, 1, 12, -1, 0, null)));
            Assert.Equal(new object[] { "Belém" }, Nomes(Estacoes(new[] { 51, 15 }, new[] { "Norte" }, Util.EscalaLocal.Regiao, 1, 12, -1, 0, null)));
        }

        [Fact]
        public void J10_clima_mensal_de_uma_estacao()
        {
            DataTable clima = new ClimaDAO(ref persistencia).selectClima(new Guid("60000000-0000-0000-0000-000000000001"));

            Assert.Equal(new[] { "id", "Mês", "Temperatura média\n(ºC)", "Precipitação\n(milímetro)", "Evapotranspiração potencial\n(milímetro)",
                "Armazenamento de água\n(milímetro)", "Alteração no armazenamento\n(milímetro)", "Evapotranspiração real\n(milímetro)",
                "Défict hídrico\n(milímetro)", "Excedente hídrico\n(milímetro)" }, Banco.Cabecalhos(clima));
            Assert.Equal(12, clima.Rows.Count);
            Assert.Equal("Janeiro", clima.Rows[0]["Mês"]);
            Assert.Equal("Dezembro", clima.Rows[11]["Mês"]);
            // These are columns 2 to 9 of January, in header order from temperature to surplus.
            // The cast to double throws unless the DAO returns these columns as floating point.
            Assert.Equal(new double[] { 27, 211, 140, 100, 35, 140, 0, 36 }, Enumerable.Range(2, 8).Select(c => (double)clima.Rows[0][c]));
            // Row 6 is July, the month with Cuiabá's 78 mm deficit.
            Assert.Equal(78.0, clima.Rows[6]["Défict hídrico\n(milímetro)"]);
        }
    }
}

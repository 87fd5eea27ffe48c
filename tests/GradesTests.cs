/*
 * Checks the grid queries for deforestation, crop production, herd and social vulnerability index
 * against known rows for three municipalities in two states and two regions. Each test builds a
 * DAO over the inherited persistencia field, passed by ref. It then calls a select method with
 * geocodes, region names, a place scale, a first and a last year and a flag that totals over every
 * place. Assertions compare exact header text, row order and numbers read back through the Banco
 * helpers. One test changes a herd row and puts it back in a finally block, so the other
 * expectations still hold.
 */
using System;
using System.Data;
using System.Linq;
using PERSISTENCIA;
using Utilitarios;
using Xunit;

namespace DAO.Tests
{
    public class GradesTests : TesteBanco
    {
        /// <summary>
        /// Crop id passed as Soja wherever a test filters by a single crop.
        /// </summary>
        static readonly Guid Soja = new Guid("40000000-0000-0000-0000-000000000001");

        [Fact]
        public void J11_manejo_de_um_municipio_no_periodo()
        {
            ManejoDAO dao = new ManejoDAO(ref persistencia);

            // One geocode at municipality scale over 2001–2002 gives one row per year, in year
            // order.
            DataTable manejo = dao.selectManejoGrid(new[] { 5103403 }, null, Util.EscalaLocal.Municipio, 2001, 2002, false);
            Assert.Equal(new object[] { 2001, 2002 }, Banco.Coluna(manejo, "Ano"));
            Assert.Equal(new double[] { 120000, 150000 }, Banco.Numeros(manejo, "Área desmatada\n(hectare)"));
            Assert.Equal(new double[] { 20000, 30000 }, Banco.Numeros(manejo, "Variação anual do desmatamento\n(hectare)"));
            // Forest variation is the deforestation variation with its sign flipped: 20000 becomes
            // -20000 and 30000 becomes -30000.
            Assert.Equal(new double[] { -20000, -30000 }, Banco.Numeros(manejo, "Variação anual das florestas\n(hectare)"));

            // two places: the or between them stays inside the period
            DataTable dois = dao.selectManejoGrid(new[] { 5103403, 1501402 }, null, Util.EscalaLocal.Municipio, 2001, 2002, false);
            // Rows are ordered by municipality name and then year, so Belém comes before Cuiabá
            // even though its geocode was passed second.
            Assert.Equal(new object[] { "Belém", "Belém", "Cuiabá", "Cuiabá" }, Banco.Coluna(dois, "Município"));
            Assert.Equal(new object[] { 2001, 2002, 2001, 2002 }, Banco.Coluna(dois, "Ano"));

            // no place, totalled: one row a year over the three municipalities
            DataTable total = dao.selectManejoGrid(null, null, Util.EscalaLocal.Microrregiao, 2001, 2001, true);
            // With the total flag there is no place column, and each measure gets a
            // per-municipality mean column beside its total. The header strings, including their
            // line breaks, must match exactly.
            Assert.Equal(new[] { "Ano", "Área desmatada total\n(hectare)", "Área desmatada\nMédia por município (hectare)",
                "Variação anual do desmatamento\n(hectare)", "Variação anual do desmatamento\nMédia por município (hectare)",
                "Área florestal total\n(hectare)", "Área florestal\nMédia por município (hectare)", "Variação anual das florestas\n(hectare)",
                "Variação anual das florestas\nMédia por município (hectare)", "Área antropizadal\n(hectare)", "Área hidrográfica\n(hectare)" },
                Banco.Cabecalhos(total));
            // Columns 1 to 3 hold the total area, its mean and the deforestation variation. The
            // total of 171500 over three municipalities gives a mean of 57166.67.
            Assert.Equal(new double[] { 171500, 171500 / 3.0, 21500 }, new[] { 1, 2, 3 }.Select(c => Convert.ToDouble(total.Rows[0][c])));

            // At region scale the names array is read, and a lone null name matches no region, so
            // the grid has no rows.
            Assert.Empty(dao.selectManejoGrid(null, new string[] { null }, Util.EscalaLocal.Regiao, 2000, 2010, false).Rows);
        }

        [Fact]
        public void J12_producao_agricola_por_lugar_cultura_e_ano()
        {
            ProducaoAgriculturaDAO dao = new ProducaoAgriculturaDAO(ref persistencia);

            // an id wins over the type at the same index
            DataTable soja = dao.selectProducaoAgricultura(new[] { 5103403 }, null, Util.EscalaLocal.Municipio, 2001, 2002,
                new Guid?[] { Soja }, new[] { Util.TipoCultura.Permanente }, false);
            Assert.Equal(new object[] { 2001, 2002 }, Banco.Coluna(soja, "Ano"));
            Assert.Equal(new object[] { "Soja", "Soja" }, Banco.Coluna(soja, "Cultura"));
            // The 2001 variation of 100 is measured against 2000, a year outside the requested
            // period, so the first row still carries a number.
            Assert.Equal(new double[] { 1100, 1300 }, Banco.Numeros(soja, "Produção (tonelada)"));
            Assert.Equal(new double[] { 100, 200 }, Banco.Numeros(soja, "Variação anual da produção\n(tonelada)"));
            Assert.Equal(new double[] { 440, 520 }, Banco.Numeros(soja, "Área colhida\n(hectare)"));
            // lost area is planted less harvested: 110 - 100 and 130 - 110
            Assert.Equal(new double[] { 10, 20 }, Banco.Numeros(soja, "Variação anual da área perdida\n(hectare)"));

            // a null id with no type at its index adds no crop condition
            Assert.Equal(new object[] { "Soja" }, Banco.Coluna(dao.selectProducaoAgricultura(new[] { 5103403 }, null, Util.EscalaLocal.Municipio, 2001, 2001,
                new Guid?[] { null, Soja }, null, false), "Cultura"));
            // The Soja id at index 0 overrides Temporaria, which would otherwise also bring Milho.
            // The null at index 1 has no type beside it, so it adds nothing.
            Assert.Equal(new object[] { "Soja" }, Banco.Coluna(dao.selectProducaoAgricultura(new[] { 5103403 }, null, Util.EscalaLocal.Municipio, 2001, 2001,
                new Guid?[] { Soja, null }, new[] { Util.TipoCultura.Temporaria }, false), "Cultura"));

            // by type, at state scale
            DataTable estado = dao.selectProducaoAgricultura(new[] { 51 }, null, Util.EscalaLocal.Estado, 2001, 2001,
                new Guid?[] { null }, new[] { Util.TipoCultura.Temporaria }, false);
            // Crops come out by name. Soja's state figure of 1600 is Cuiabá's 1100 plus 500 from
            // Várzea Grande, the other municipality of state 51.
            Assert.Equal(new object[] { "Milho", "Soja" }, Banco.Coluna(estado, "Cultura"));
            Assert.Equal(new double[] { 650, 1600 }, Banco.Numeros(estado, "Produção (tonelada)"));
            Assert.Equal(new double[] { 50, 200 }, Banco.Numeros(estado, "Variação anual da produção\n(tonelada)"));
            // The per-municipality mean of Soja's 200 is 100, a division by two, while Milho's
            // mean equals its total of 50.
            Assert.Equal(new double[] { 50, 100 }, Banco.Numeros(estado, "Variação anual da produção\nMédia por município (tonelada)"));
            Assert.Equal(new double[] { 5, 20 }, Banco.Numeros(estado, "Variação anual da área perdida\n(hectare)"));

            // no place, totalled over the municipalities
            DataTable total = dao.selectProducaoAgricultura(null, null, Util.EscalaLocal.Municipio, 2010, 2010,
                new Guid?[] { Soja }, null, true);
            // The 2010 Soja production of every municipality adds up to 2800 in one row, and the
            // municipality column is dropped.
            Assert.Equal(new double[] { 2800 }, Banco.Numeros(total, "Produção (tonelada)"));
            Assert.False(total.Columns.Contains("Município"));

            // Empty id and type arrays add no crop filter, so the Norte region returns every crop
            // grown in Belém, ordered by name.
            DataTable norte = dao.selectProducaoAgricultura(null, new[] { "Norte" }, Util.EscalaLocal.Regiao, 2001, 2001,
                new Guid?[0], new Util.TipoCultura[0], false);
            Assert.Equal(new object[] { "Laranja", "Milho" }, Banco.Coluna(norte, "Cultura"));
        }

        [Fact]
        public void J13_rebanho_taxa_de_lotacao_e_poupa_terra()
        {
            ProducaoPecuariaDAO dao = new ProducaoPecuariaDAO(ref persistencia);

            DataTable cuiaba = dao.selectProducaoPecuaria(new[] { 5103403 }, null, Util.EscalaLocal.Municipio, 2001, 2002, false);
            Assert.Equal(new object[] { 2001, 2002 }, Banco.Coluna(cuiaba, "Ano"));
            Assert.Equal(new double[] { 385000, 420000 }, Banco.Numeros(cuiaba, "Produção (cabeças)"));
            Assert.Equal(new double[] { 35000, 35000 }, Banco.Numeros(cuiaba, "Variação anual da produção\n(cabeças)"));
            // Row 1 is 2002. The potential increase of 2.1 is the 3.3 target less the current
            // stocking rate of 1.2.
            Assert.Equal(1.2, Banco.Valor(cuiaba, 1, "Taxa de lotação\n(U.A/hectare)"), 9);
            Assert.Equal(2.1, Banco.Valor(cuiaba, 1, "Taxa de lotação - Potencial de aumento\n(3.3 U.A/hectare)"), 9);
            Assert.Equal(612500, Banco.Valor(cuiaba, 1, "Poupa Terra (3.3 U.A/hectare)\n(hectare)"), 6);
            // Row 0 is 2001, where pasture intensification is 1200 ha.
            Assert.Equal(1200, Banco.Valor(cuiaba, 0, "Intensificação da pastagem\n(hectare)"));

            DataTable estado = dao.selectProducaoPecuaria(new[] { 51 }, null, Util.EscalaLocal.Estado, 2001, 2001, false);
            // Mato Grosso in 2001 has 442000 head: Cuiabá's 385000 plus 57000 from Várzea Grande.
            // The mean variation of 22250 is 44500 divided over the two municipalities.
            Assert.Equal(new double[] { 442000, 44500, 22250 }, new[] { "Produção (cabeças)", "Variação anual da produção\n(cabeças)",
                "Variação anual da produção\nMédia por município (cabeças)" }.Select(c => Banco.Valor(estado, 0, c)));

            // Region scale with null names and the total flag adds up all three municipalities:
            // 442000 for Mato Grosso plus 10500 for Belém gives 452500.
            DataTable total = dao.selectProducaoPecuaria(null, null, Util.EscalaLocal.Regiao, 2001, 2001, true);
            Assert.Equal(new double[] { 452500 }, Banco.Numeros(total, "Produção (cabeças)"));

            // Norte holds only Belém, whose herd is 10500 in 2001 and 21000 in 2002. The 2001
            // value is the one the zero-herd test must restore.
            Assert.Equal(new double[] { 10500, 21000 }, Banco.Numeros(
                dao.selectProducaoPecuaria(null, new[] { "Norte" }, Util.EscalaLocal.Regiao, 2001, 2002, false), "Produção (cabeças)"));
        }

        [Fact]
        public void J14_indice_de_vulnerabilidade_social_por_lugar_e_ano()
        {
            IndiceVulnerabilidadeSocialDAO dao = new IndiceVulnerabilidadeSocialDAO(ref persistencia);

            DataTable cuiaba = dao.selectIndiceVulnerabilidadeSocial(new[] { 5103403 }, null, Util.EscalaLocal.Municipio, 2000, 2010, false);
            // IVS grids list the year, the place names and the geocode before the four index
            // columns, in this order.
            Assert.Equal(new[] { "Ano", "Município", "Estado", "Geocódigo\nMunicípio", "IVS - Geral", "IVS - Trabalho e renda",
                "IVS - Capital Humano", "IVS - Infraestrutura urbana" }, Banco.Cabecalhos(cuiaba));
            // IVS has only the years 2000 and 2010, so a 2000–2010 range returns exactly those
            // two.
            Assert.Equal(new object[] { 2000, 2010 }, Banco.Coluna(cuiaba, "Ano"));
            Assert.Equal(new double[] { 0.30, 0.22 }, Banco.Numeros(cuiaba, "IVS - Geral"));

            DataTable estado = dao.selectIndiceVulnerabilidadeSocial(new[] { 51 }, null, Util.EscalaLocal.Estado, 2000, 2010, false);
            Assert.Equal(new object[] { "Mato Grosso", "Mato Grosso" }, Banco.Coluna(estado, "Estado"));
            // State IVS values are not sums: 0.35 and 0.26 stay within the range of single index
            // values.
            Assert.Equal(0.35, Banco.Valor(estado, 0, "IVS - Geral"), 9);
            Assert.Equal(0.26, Banco.Valor(estado, 1, "IVS - Geral"), 9);

            // Two municipalities over 2001–2002 return no rows, because no IVS year falls in that
            // range.
            Assert.Empty(dao.selectIndiceVulnerabilidadeSocial(new[] { 5103403, 1501402 }, null, Util.EscalaLocal.Municipio, 2001, 2002, false).Rows);
            DataTable total = dao.selectIndiceVulnerabilidadeSocial(null, null, Util.EscalaLocal.Municipio, 2000, 2000, true);
            Assert.Equal(1, total.Rows.Count);
            // The totalled IVS is the mean of the three municipal values for 2000: (0.30 + 0.40 +
            // 0.45) / 3 ≈ 0.3833.
            Assert.Equal((0.30 + 0.40 + 0.45) / 3, Banco.Valor(total, 0, "IVS - Geral"), 9);
        }

        [Fact]
        public void J13_J31_poupa_terra_de_um_lugar_sem_rebanho_fica_vazio()
        {
            // Sets one producao_pecuaria row to zero head to model a place without cattle. This
            // changes shared data, so the finally block below must run.
            Banco.Executar(persistencia, "update producao_pecuaria set producao = 0 where id = '30000003-0000-0000-0000-000000002001'");
            try
            {
                DataTable grade = new ProducaoPecuariaDAO(ref persistencia).selectProducaoPecuaria(new[] { 1501402 }, null, Util.EscalaLocal.Municipio, 2001, 2001, false);
                // With zero head, the land-sparing column comes back as DBNull, while the stocking
                // rate below reads 0.
                Assert.Equal(DBNull.Value, grade.Rows[0]["Poupa Terra (3.3 U.A/hectare)\n(hectare)"]);
                Assert.Equal(0, Banco.Valor(grade, 0, "Taxa de lotação\n(U.A/hectare)"));
                // The report query repeats the check. Its row 1 is 2001 because report rows start
                // in 2000.
                DataTable relatorio = new GraficosDAO(ref persistencia).selectPecuariaRelatorio(1501402, null, Util.EscalaLocal.Municipio);
                Assert.Equal(DBNull.Value, relatorio.Rows[1]["poupaterra"]);
            }
            finally
            {
                // Restores the herd of 10500 that the Norte assertions in J13 expect for Belém in
                // 2001.
                Banco.Executar(persistencia, "update producao_pecuaria set producao = 10500 where id = '30000003-0000-0000-0000-000000002001'");
            }
        }

        /// <summary>Each grid reads the place array of its scale: names at region scale, geocodes at the others.</summary>
        [Fact]
        public void O_filtro_de_lugar_le_o_arranjo_da_escala()
        {
            // Each lambda fixes the year to 2010, adds no crop filter and totals nothing, so only
            // the place arguments change from call to call.
            Func<int[], string[], Util.EscalaLocal, DataTable>[] grades =
            {
                (g, n, e) => new ManejoDAO(ref persistencia).selectManejoGrid(g, n, e, 2010, 2010, false),
                (g, n, e) => new ProducaoPecuariaDAO(ref persistencia).selectProducaoPecuaria(g, n, e, 2010, 2010, false),
                (g, n, e) => new ProducaoAgriculturaDAO(ref persistencia).selectProducaoAgricultura(g, n, e, 2010, 2010, new Guid?[0], new Util.TipoCultura[0], false),
                (g, n, e) => new IndiceVulnerabilidadeSocialDAO(ref persistencia).selectIndiceVulnerabilidadeSocial(g, n, e, 2010, 2010, false)
            };
            foreach (var grade in grades)
            {
                // At region scale the geocodes 51 and 15 are ignored and only the name Norte
                // filters.
                Assert.Equal(new object[] { "Norte" }, Banco.Coluna(grade(new[] { 51, 15 }, new[] { "Norte" }, Util.EscalaLocal.Regiao), "Região").Distinct());
                // At state scale the names array is ignored and null geocodes leave every state
                // in, so both states appear despite the name Pará.
                Assert.Equal(new object[] { "Mato Grosso", "Pará" }, Banco.Coluna(grade(null, new[] { "Pará" }, Util.EscalaLocal.Estado), "Estado").Distinct());
            }
        }

        /// <summary>Cuiabá alone at municipality scale; Cuiabá and Várzea Grande together above it.</summary>
        [Theory]
        [InlineData(Util.EscalaLocal.Municipio, 5103403, null, "Município", "Cuiabá")]
        [InlineData(Util.EscalaLocal.Microrregiao, 51017, null, "Microrregião", "Cuiabá")]
        [InlineData(Util.EscalaLocal.Mesorregiao, 5104, null, "Mesorregião", "Centro-Sul Mato-grossense")]
        [InlineData(Util.EscalaLocal.Estado, 51, null, "Estado", "Mato Grosso")]
        [InlineData(Util.EscalaLocal.Regiao, 0, "Centro-Oeste", "Região", "Centro-Oeste")]
        public void Cada_escala_tem_suas_colunas_e_seu_filtro(Util.EscalaLocal escala, int geocodigo, string regiao, string coluna, string nome)
        {
            // Region rows pass null geocodes and filter by name. Other scales pass the geocode
            // together with a names array holding a single null.
            int[] geocodigos = regiao == null ? new[] { geocodigo } : null;
            string[] nomes = { regiao };
            // so marks the scale where only Cuiabá is counted. Above it, the figures also include
            // Várzea Grande.
            bool so = escala == Util.EscalaLocal.Municipio;

            DataTable manejo = new ManejoDAO(ref persistencia).selectManejoGrid(geocodigos, nomes, escala, 2001, 2001, false);
            DataTable pecuaria = new ProducaoPecuariaDAO(ref persistencia).selectProducaoPecuaria(geocodigos, nomes, escala, 2001, 2001, false);
            DataTable agricultura = new ProducaoAgriculturaDAO(ref persistencia).selectProducaoAgricultura(geocodigos, nomes, escala, 2001, 2001,
                new Guid?[] { Soja }, null, false);
            // IVS is read for 2010 because it has no data for 2001.
            DataTable ivs = new IndiceVulnerabilidadeSocialDAO(ref persistencia).selectIndiceVulnerabilidadeSocial(geocodigos, nomes, escala, 2010, 2010, false);

            // Each table has exactly one row, and its place column holds the expected name.
            foreach (DataTable tabela in new[] { manejo, pecuaria, agricultura, ivs })
                Assert.Equal(new object[] { nome }, Banco.Coluna(tabela, coluna));
            // The header changes with the scale, as aggregated grids use the "total" column. The
            // 151000 less Cuiabá's 120000 leaves 31000 ha from Várzea Grande.
            Assert.Equal(so ? 120000 : 151000, Banco.Valor(manejo, 0, so ? "Área desmatada\n(hectare)" : "Área desmatada total\n(hectare)"));
            Assert.Equal(so ? 385000 : 442000, Banco.Valor(pecuaria, 0, "Produção (cabeças)"));
            Assert.Equal("Soja", agricultura.Rows[0]["Cultura"]);
            Assert.Equal(so ? 1100 : 1600, Banco.Valor(agricultura, 0, "Produção (tonelada)"));
            // In 2010 the aggregated IVS is 0.26, against Cuiabá's 0.22 alone.
            Assert.Equal(so ? 0.22 : 0.26, Banco.Valor(ivs, 0, "IVS - Geral"), 9);
        }
    }
}

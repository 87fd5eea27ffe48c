/*
 * Checks the lookup queries behind the choice of place, year, month, crop and station. LocalDAO
 * lists and names places, and TempoDAO lists years and months from an optional start.
 * CulturaAgricolaDAO lists crops by type or by place, and EstacaoDAO lists weather stations by id
 * and place. Place filters follow the grids' rule: a geocode at most scales and a region name at
 * region scale. One test inserts a 1995 year and deletes it in a finally block, so the other tests
 * see the usual years.
 */
using System;
using System.Data;
using PERSISTENCIA;
using Utilitarios;
using Xunit;

namespace DAO.Tests
{
    public class LocalTempoCulturaTests : TesteBanco
    {
        [Fact]
        public void J1_listas_de_lugares_de_cada_escala()
        {
            LocalDAO dao = new LocalDAO(ref persistencia);

            // Each list comes ordered by its name or geocode column.
            Assert.Equal(new object[] { "Belém", "Cuiabá", "Várzea Grande" }, Banco.Coluna(dao.listaMunicipios(), "nome_municipio"));
            Assert.Equal(new object[] { 15007, 51017 }, Banco.Coluna(dao.listaMicrorregioes(), "geocodigo_microrregiao"));
            Assert.Equal(new object[] { "Centro-Sul Mato-grossense", "Metropolitana de Belém" }, Banco.Coluna(dao.listaMesorregioes(), "nome_mesorregiao"));
            Assert.Equal(new object[] { "Mato Grosso", "Pará" }, Banco.Coluna(dao.listaEstados(), "nome_estado"));
            Assert.Equal(new object[] { "Centro-Oeste", "Norte" }, Banco.Coluna(dao.listaRegioes(), "nome_regiao"));
        }

        [Theory]
        [InlineData(Util.EscalaLocal.Municipio, 1501402, null, new[] { "Belém" })]
        [InlineData(Util.EscalaLocal.Microrregiao, 51017, null, new[] { "Cuiabá", "Várzea Grande" })]
        [InlineData(Util.EscalaLocal.Mesorregiao, 1503, null, new[] { "Belém" })]
        [InlineData(Util.EscalaLocal.Estado, 51, null, new[] { "Cuiabá", "Várzea Grande" })]
        [InlineData(Util.EscalaLocal.Regiao, 0, "Centro-Oeste", new[] { "Cuiabá", "Várzea Grande" })]
        public void J2_selectLocal_pelo_geocodigo_ou_pelo_nome_da_regiao(Util.EscalaLocal escala, int geocodigo, string regiao, string[] municipios)
        {
            // Geocodes are nullable here. At region scale the name array filters and the geocode 0
            // is not used.
            DataTable locais = new LocalDAO(ref persistencia).selectLocal(new int?[] { geocodigo }, new[] { regiao }, escala);

            Assert.Equal(municipios, Array.ConvertAll(Banco.Coluna(locais, "Município"), v => (string)v));
            // Columns come in this order, with display headers except for the raw
            // geocodigo_municipio and nome_uf.
            Assert.Equal(new[] { "Município", "geocodigo_municipio", "Estado", "Microrregião", "Mesorregião", "Região", "nome_uf" },
                Banco.Cabecalhos(locais));
        }

        [Theory]
        [InlineData(Util.EscalaLocal.Municipio, 5108402, "Várzea Grande - MT")]
        [InlineData(Util.EscalaLocal.Microrregiao, 15007, "Belém - PA")]
        [InlineData(Util.EscalaLocal.Mesorregiao, 5104, "Centro-Sul Mato-grossense - MT")]
        [InlineData(Util.EscalaLocal.Estado, 15, "Pará")]
        [InlineData(Util.EscalaLocal.Estado, 99, "")]
        public void J3_selectNomeLocal_com_a_UF_abaixo_do_estado(Util.EscalaLocal escala, int geocodigo, string nome)
        {
            // An unknown geocode, such as state 99, returns an empty string.
            Assert.Equal(nome, new LocalDAO(ref persistencia).selectNomeLocal(geocodigo, escala));
        }

        [Fact]
        public void J5_anos_e_meses_que_se_podem_escolher()
        {
            TempoDAO dao = new TempoDAO(ref persistencia);
            // Adds a yearly tempo row with no data attached to it. The finally block removes it
            // again.
            Banco.Executar(persistencia, "insert into tempo (id, tipo, ano) values ('20000000-0000-0000-0000-000000001995', 'Anual', 1995)");
            try
            {
                // With no start year, the production year list includes the inserted 1995.
                Assert.Equal(new object[] { 1995, 2000, 2001, 2002, 2010 }, Banco.Coluna(dao.selectAnoProducao(null), "ano"));
                // A start year keeps the years from it onward, itself included, and repeats them
                // in a second column, ano1.
                DataTable producao = dao.selectAnoProducao(2001);
                Assert.Equal(new object[] { 2001, 2002, 2010 }, Banco.Coluna(producao, "ano"));
                Assert.Equal(new object[] { 2001, 2002, 2010 }, Banco.Coluna(producao, "ano1"));
                // Manejo years start at 2000 even from a 1995 start, so a year without
                // deforestation data is left out.
                Assert.Equal(new object[] { 2000, 2001, 2002, 2010 }, Banco.Coluna(dao.selectAnoManejo(1995), "ano"));
                Assert.Equal(new object[] { 2002, 2010 }, Banco.Coluna(dao.selectAnoManejo(2002), "ano"));
                Assert.Equal(new object[] { 2000, 2010 }, Banco.Coluna(dao.selectAnoIVS(null), "ano"));
                // IVS has only 2000 and 2010, so a 2001 start keeps just 2010.
                Assert.Equal(new object[] { 2010 }, Banco.Coluna(dao.selectAnoIVS(2001), "ano"));
            }
            finally
            {
                Banco.Executar(persistencia, "delete from tempo where ano = 1995");
            }

            DataTable meses = dao.selectMesClima(null);
            Assert.Equal(new object[] { "Janeiro", "Fevereiro", "Março", "Abril", "Maio", "Junho", "Julho", "Agosto", "Setembro",
                "Outubro", "Novembro", "Dezembro" }, Banco.Coluna(meses, "mes"));
            // A start month keeps the months from it through December.
            Assert.Equal(new object[] { 10, 11, 12 }, Banco.Coluna(dao.selectMesClima(10), "indice_mes"));
        }

        [Fact]
        public void J6_culturas_de_um_tipo()
        {
            CulturaAgricolaDAO dao = new CulturaAgricolaDAO(ref persistencia);

            Assert.Equal(new object[] { "Milho", "Soja" }, Banco.Coluna(dao.selectCulturaAgricola(Util.TipoCultura.Temporaria), "nome"));
            Assert.Equal(new object[] { "Café", "Laranja" }, Banco.Coluna(dao.selectCulturaAgricola(Util.TipoCultura.Permanente), "nome"));
            // Todas lists the temporary crops before the permanent ones, each group by name.
            Assert.Equal(new object[] { "Milho", "Soja", "Café", "Laranja" }, Banco.Coluna(dao.selectCulturaAgricola(Util.TipoCultura.Todas), "nome"));
        }

        [Theory]
        [InlineData(Util.EscalaLocal.Municipio, 1501402, null, Util.TipoCultura.Todas, new[] { "Laranja", "Milho" })]
        [InlineData(Util.EscalaLocal.Microrregiao, 51017, null, Util.TipoCultura.Permanente, new[] { "Café", "Laranja" })]
        [InlineData(Util.EscalaLocal.Mesorregiao, 5104, null, Util.TipoCultura.Temporaria, new[] { "Milho", "Soja" })]
        [InlineData(Util.EscalaLocal.Estado, 15, null, Util.TipoCultura.Temporaria, new[] { "Milho" })]
        [InlineData(Util.EscalaLocal.Regiao, 0, "Centro-Oeste", Util.TipoCultura.Permanente, new[] { "Café", "Laranja" })]
        public void J7_culturas_plantadas_num_lugar(Util.EscalaLocal escala, int geocodigo, string regiao, Util.TipoCultura tipo, string[] culturas)
        {
            // This overload filters by place as well: a null id with a type selects crops of that
            // type grown at the given scale.
            DataTable plantadas = new CulturaAgricolaDAO(ref persistencia).selectCulturaAgricola(
                new Guid?[] { null }, new[] { tipo }, geocodigo, regiao, escala);

            Assert.Equal(culturas, Array.ConvertAll(Banco.Coluna(plantadas, "nome"), v => (string)v));
        }

        [Fact]
        public void J7_culturas_pelo_id_e_sem_filtro_de_cultura()
        {
            CulturaAgricolaDAO dao = new CulturaAgricolaDAO(ref persistencia);
            Guid soja = new Guid("40000000-0000-0000-0000-000000000001"), cafe = new Guid("40000000-0000-0000-0000-000000000003");

            // Two ids with default types return both crops for Várzea Grande, ordered by name.
            Assert.Equal(new object[] { "Café", "Soja" }, Banco.Coluna(dao.selectCulturaAgricola(
                new Guid?[] { soja, cafe }, new Util.TipoCultura[2], 5108402, null, Util.EscalaLocal.Municipio), "nome"));
            // An id for a crop not grown in Pará returns nothing, because the place still filters.
            Assert.Empty(dao.selectCulturaAgricola(new Guid?[] { soja }, new Util.TipoCultura[1], 15, null, Util.EscalaLocal.Estado).Rows);
            // Empty arrays add no crop filter, so all four crops grown in Cuiabá come back.
            Assert.Equal(4, dao.selectCulturaAgricola(new Guid?[0], new Util.TipoCultura[0], 5103403, null, Util.EscalaLocal.Municipio).Rows.Count);
        }

        [Fact]
        public void J8_estacoes_de_um_lugar()
        {
            EstacaoDAO dao = new EstacaoDAO(ref persistencia);
            Guid cuiaba = new Guid("60000000-0000-0000-0000-000000000001");

            // An empty id array leaves only the place filter, and altitude comes back as a double.
            DataTable estacoes = dao.selectEstacao(new Guid?[0], 5103403, null, Util.EscalaLocal.Municipio);
            Assert.Equal(new object[] { "Cuiabá" }, Banco.Coluna(estacoes, "nome"));
            Assert.Equal(new object[] { 151.0 }, Banco.Coluna(estacoes, "altitude"));
            Assert.Equal(new object[] { "Belém" }, Banco.Coluna(dao.selectEstacao(new Guid?[0], 0, "Norte", Util.EscalaLocal.Regiao), "nome"));
            Assert.Equal(new object[] { "Cuiabá" }, Banco.Coluna(dao.selectEstacao(new Guid?[] { cuiaba }, 51, null, Util.EscalaLocal.Estado), "nome"));
            // The Cuiabá station id with Pará gives no rows, because both the id and the place
            // filter.
            Assert.Empty(dao.selectEstacao(new Guid?[] { cuiaba }, 15, null, Util.EscalaLocal.Estado).Rows);
            // A leading null id is skipped, and the id after it still filters.
            Assert.Equal(new object[] { "Cuiabá" }, Banco.Coluna(dao.selectEstacao(new Guid?[] { null, cuiaba }, 51, null, Util.EscalaLocal.Estado), "nome"));
        }
    }
}

/*
 * Checks the chart and report queries of GraficosDAO: per-year series for deforestation, herd and
 * crops, monthly climate and water-balance series for a station, and flat report tables. Chart
 * methods take a nullable geocode, a region name and a scale, plus a crop name or a station text.
 * Their results go through ToTable or Count before they are read, while report methods return a
 * DataTable directly. The last two tests check that every scale groups the same Cuiabá and Várzea
 * Grande data, and that a region with no name finds nothing.
 */
using System;
using System.Data;
using System.Linq;
using PERSISTENCIA;
using Utilitarios;
using Xunit;

namespace DAO.Tests
{
    public class GraficosTests : TesteBanco
    {
        /// <summary>
        /// Crop id for Soja, used by the agriculture report filters.
        /// </summary>
        static readonly Guid Soja = new Guid("40000000-0000-0000-0000-000000000001");
        /// <summary>
        /// Station ids passed to the climate report, one for Cuiabá and one for Belém.
        /// </summary>
        static readonly Guid EstacaoCuiaba = new Guid("60000000-0000-0000-0000-000000000001");
        static readonly Guid EstacaoBelem = new Guid("60000000-0000-0000-0000-000000000002");

        /// <summary>
        /// Each call makes a new GraficosDAO over the same inherited persistencia field, passed by
        /// ref.
        /// </summary>
        GraficosDAO Dao()
        {
            return new GraficosDAO(ref persistencia);
        }

        [Fact]
        public void J15_nome_do_lugar_para_o_titulo()
        {
            // Below state scale the name carries the state abbreviation, while a state appears
            // without one.
            Assert.Equal("Cuiabá - MT", Dao().selectNomeLocal(5103403, Util.EscalaLocal.Municipio));
            Assert.Equal("Metropolitana de Belém - PA", Dao().selectNomeLocal(1503, Util.EscalaLocal.Mesorregiao));
            Assert.Equal("Pará", Dao().selectNomeLocal(15, Util.EscalaLocal.Estado));
        }

        [Fact]
        public void J16_area_desmatada_e_a_variacao_anual()
        {
            DataTable manejo = Dao().selectEvolucaoManejo(5103403, null, Util.EscalaLocal.Municipio).ToTable();

            Assert.Equal(new object[] { 2000, 2001, 2002, 2010 }, Banco.Coluna(manejo, "ano"));
            Assert.Equal(new double[] { 100000, 120000, 150000, 200000 }, Banco.Numeros(manejo, "area_desmatada"));
            // Variation is NaN where the year before has no row: 2000 has none, and 2010 follows
            // 2002. 2001 and 2002 give 120000 - 100000 = 20000 and 150000 - 120000 = 30000.
            Assert.Equal(new double[] { double.NaN, 20000, 30000, double.NaN }, Banco.Numeros(manejo, "variacao_anual"));
        }

        [Fact]
        public void J17_J18_uso_da_terra_ao_lado_do_rebanho_e_de_uma_cultura()
        {
            DataTable pecuaria = Dao().selectEvolucaoManejoPecuaria(5103403, null, Util.EscalaLocal.Municipio).ToTable();
            Assert.Equal(new double[] { 350000, 385000, 420000, 455000 }, Banco.Numeros(pecuaria, "producao_pecuaria"));
            // Row 1 is 2001. variacao_anual here is the deforestation change, shown beside the
            // herd.
            Assert.Equal(20000, Banco.Valor(pecuaria, 1, "variacao_anual"));

            // The crop is chosen by its name string, unlike the grids, which take ids.
            DataTable agricultura = Dao().selectEvolucaoManejoAgricultura(5103403, null, "Soja", Util.EscalaLocal.Municipio).ToTable();
            Assert.Equal(new double[] { 400, 440, 520, 800 }, Banco.Numeros(agricultura, "area_colhida"));
            // Row 2 is 2002, so the 30000 is the deforestation change shown beside Soja's
            // harvested area.
            Assert.Equal(30000, Banco.Valor(agricultura, 2, "variacao_anual"));
        }

        [Fact]
        public void J19_J20_J21_area_producao_e_valor_de_uma_cultura()
        {
            DataTable area = Dao().selectEvolucaoAgriculturaArea(5103403, null, Util.EscalaLocal.Municipio, "Café").ToTable();
            Assert.Equal(new double[] { 20, 22, 16, 28 }, Banco.Numeros(area, "area_colhida"));
            Assert.Equal(new double[] { 25, 27.5, 20, 35 }, Banco.Numeros(area, "area_destinada_colheita"));
            // Lost area is the area meant for harvest less the harvested area: 25 - 20 = 5 in
            // 2000.
            Assert.Equal(5, Banco.Valor(area, 0, "area_perdida"), 6);

            DataTable producao = Dao().selectEvolucaoAgriculturaProducao(5103403, null, Util.EscalaLocal.Municipio, "Café").ToTable();
            Assert.Equal(new double[] { 50, 55, 40, 70 }, Banco.Numeros(producao, "producao"));

            DataTable valor = Dao().selectEvolucaoAgriculturaValorProducao(5103403, null, Util.EscalaLocal.Municipio, "Café").ToTable();
            Assert.Equal(new double[] { 100, 110, 80, 140 }, Banco.Numeros(valor, "valor_monetario"));
        }

        [Fact]
        public void J22_classe_do_solo_da_estacao()
        {
            // The station is chosen by the text passed in, and the soil class is that station's.
            // At region scale the geocode is null and the name Norte is used.
            Assert.Equal("Latossolo Vermelho", Dao().selectTipoSolo(5103403, null, Util.EscalaLocal.Municipio, "Cuiabá (151"));
            Assert.Equal("Argissolo Amarelo", Dao().selectTipoSolo(null, "Norte", Util.EscalaLocal.Regiao, "Belém (10"));
        }

        [Fact]
        public void J23_fatores_meteorologicos_por_mes()
        {
            DataTable clima = Dao().selectFatoresMeteorologicos(5103403, null, Util.EscalaLocal.Municipio, "Cuiabá (151").ToTable();

            // Rows run by month index 1 to 12 with the Portuguese month name, so row 6 is July.
            Assert.Equal(Enumerable.Range(1, 12).Cast<object>(), Banco.Coluna(clima, "indice_mes"));
            Assert.Equal("Janeiro", clima.Rows[0]["mes"]);
            Assert.Equal(new double[] { 23.9, 12, 90 }, new[] { "temp", "prec", "etp" }.Select(c => Banco.Valor(clima, 6, c)));
        }

        [Fact]
        public void J24_J25_extratos_do_balanco_hidrico_com_o_deficit_negativo()
        {
            DataTable simples = Dao().selectBalancoHidricoExtratoSimples(5103403, null, Util.EscalaLocal.Municipio, "Cuiabá (151").ToTable();
            Assert.Equal(Enumerable.Range(1, 12).Cast<object>(), Banco.Coluna(simples, "indice_mes"));
            // The deficit is negative: July gives -78, while January shows a surplus of 36.
            Assert.Equal(-78, Banco.Valor(simples, 6, "def"));
            Assert.Equal(36, Banco.Valor(simples, 0, "exc"));

            DataTable completo = Dao().selectBalancoHidricoExtratoCompleto(5103403, null, Util.EscalaLocal.Municipio, "Cuiabá (151").ToTable();
            Assert.Equal(Enumerable.Range(1, 12).Cast<object>(), Banco.Coluna(completo, "indice_mes"));
            // rep and ret are split by sign: January has 35 in rep and 0 in ret, May has 0 in rep
            // and -61 in ret.
            Assert.Equal(new double[] { 35, 0 }, new[] { "rep", "ret" }.Select(c => Banco.Valor(completo, 0, c)));
            Assert.Equal(new double[] { 0, -61 }, new[] { "rep", "ret" }.Select(c => Banco.Valor(completo, 4, c)));
            Assert.Equal(-102, Banco.Valor(completo, 7, "def"));
        }

        [Fact]
        public void J26_armazenamento_com_a_cad_do_solo_da_estacao()
        {
            DataTable cuiaba = Dao().selectBalancoHidricoArmazenamento(5103403, null, Util.EscalaLocal.Municipio, "Cuiabá (151").ToTable();
            // Storage never goes above the station's cad of 100. It is full through March and
            // empty from June to October.
            Assert.Equal(new double[] { 100, 100, 100, 76, 15, 0, 0, 0, 0, 0, 18, 65 }, Banco.Numeros(cuiaba, "arm"));
            Assert.All(Banco.Numeros(cuiaba, "cad"), cad => Assert.Equal(100, cad));

            // Belém's station has a cad of 75, so cad depends on the station and is not a fixed
            // value.
            DataTable belem = Dao().selectBalancoHidricoArmazenamento(1501402, null, Util.EscalaLocal.Municipio, "Belém (10").ToTable();
            Assert.Equal(12, belem.Rows.Count);
            Assert.All(Banco.Numeros(belem, "cad"), cad => Assert.Equal(75, cad));
        }

        [Fact]
        public void J27_entradas_e_saidas_de_agua()
        {
            DataTable agua = Dao().selectBalancoHidricoEntradasSaidas(1501402, null, Util.EscalaLocal.Municipio, "Belém (10").ToTable();
            Assert.Equal(Enumerable.Range(1, 12).Cast<object>(), Banco.Coluna(agua, "indice_mes"));
            // In January real and potential evapotranspiration are both 125, with 366 of rain.
            Assert.Equal(new double[] { 125, 125, 366 }, new[] { "etr", "etp", "prec" }.Select(c => Banco.Valor(agua, 0, c)));
        }

        [Fact]
        public void J28_J29_J30_J31_relatorios_de_manejo_ivs_e_pecuaria()
        {
            // Report queries return a DataTable with lowercase joined column names. nomelocal uses
            // the same "name - UF" form as selectNomeLocal.
            DataTable manejo = Dao().selectEvolucaoManejoRelatorio(5103403, null, Util.EscalaLocal.Municipio);
            Assert.Equal(new[] { "ano", "nomelocal", "geocodigo", "areadesmatadatotal", "areadesmatadavariacaoanual" }, Banco.Cabecalhos(manejo));
            Assert.Equal("Cuiabá - MT", manejo.Rows[0]["nomelocal"]);
            Assert.Equal(new double[] { 100000, 120000, 150000, 200000 }, Banco.Numeros(manejo, "areadesmatadatotal"));
            Assert.Equal(30000, Banco.Valor(manejo, 2, "areadesmatadavariacaoanual"));

            // The IVS report holds only 2000 and 2010.
            DataTable ivs = Dao().selectIVSRelatorio(5103403, null, Util.EscalaLocal.Municipio);
            Assert.Equal(new object[] { 2000, 2010 }, Banco.Coluna(ivs, "ano"));
            Assert.Equal(new double[] { 0.30, 0.35, 0.25, 0.30 },
                new[] { "ivsgeral", "ivscapitalhumano", "ivstrabalhorenda", "ivsinfraestruturaurbana" }.Select(c => Banco.Valor(ivs, 0, c)));

            DataTable manejoPecuaria = Dao().selectEvolucaoManejoPecuariaRelatorio(5103403, null, Util.EscalaLocal.Municipio);
            Assert.Equal(new double[] { 350000, 385000, 420000, 455000 }, Banco.Numeros(manejoPecuaria, "producaopecuaria"));
            Assert.Equal(20000, Banco.Valor(manejoPecuaria, 1, "areadesmatadavariacaoanual"));

            // Report row 1 is 2001, whereas the grid test reads 2002 at row 1. That is why the
            // stocking rate here is 1.1 and in the grid 1.2.
            DataTable pecuaria = Dao().selectPecuariaRelatorio(5103403, null, Util.EscalaLocal.Municipio);
            Assert.Equal(1200, Banco.Valor(pecuaria, 1, "intensificacaopasto"));
            Assert.Equal(1.1, Banco.Valor(pecuaria, 1, "taxalotacaoatual"), 9);
            Assert.Equal(700000, Banco.Valor(pecuaria, 1, "poupaterra"), 6);
        }

        [Fact]
        public void J32_relatorio_de_agricultura_pelo_id_e_pelo_tipo()
        {
            // new TipoCultura[1] holds one default type, so the Soja id alone filters. Row 1 gives
            // areaperdida 110 = 550 planted less 440 harvested.
            DataTable soja = Dao().selectAgriculturaRelatorio(5103403, null, new Guid?[] { Soja }, new Util.TipoCultura[1], Util.EscalaLocal.Municipio);
            Assert.Equal(new object[] { "Soja", "Soja", "Soja", "Soja" }, Banco.Coluna(soja, "nomecultura"));
            Assert.Equal(new double[] { 20000, 440, 110, 550, 1100, 550 },
                new[] { "areadesmatadavariacaoanual", "areacolhida", "areaperdida", "areaplantada", "producaoagricultura", "valorproducao" }
                .Select(c => Banco.Valor(soja, 1, c)));

            // A null id with the Permanente type selects every permanent crop grown in Cuiabá.
            DataTable permanentes = Dao().selectAgriculturaRelatorio(5103403, null, new Guid?[] { null }, new[] { Util.TipoCultura.Permanente }, Util.EscalaLocal.Municipio);
            Assert.Equal(new object[] { "Café", "Laranja" }, Banco.Coluna(permanentes, "nomecultura").Distinct());

            // For Belém, Todas at index 0 lists all its crops. The Soja id at index 1 overrides
            // the type 0 beside it but adds nothing, because Soja does not appear for Belém.
            DataTable todas = Dao().selectAgriculturaRelatorio(1501402, null, new Guid?[] { null, Soja }, new Util.TipoCultura[] { Util.TipoCultura.Todas, 0 }, Util.EscalaLocal.Municipio);
            Assert.Equal(new object[] { "Laranja", "Milho" }, Banco.Coluna(todas, "nomecultura").Distinct());
            Assert.Equal(new object[] { "Permanente", "Temporária" }, Banco.Coluna(todas, "tipo").Distinct());
        }

        [Fact]
        public void J33_relatorio_do_clima_das_estacoes_escolhidas()
        {
            // Two stations give 12 rows each, Belém first by name, so row 0 has Belém's soil and
            // its cad of 75.
            DataTable clima = Dao().selectClimaRelatorio(new Guid?[] { EstacaoCuiaba, EstacaoBelem });

            Assert.Equal(24, clima.Rows.Count);
            Assert.Equal(new object[] { "Belém", "Cuiabá" }, Banco.Coluna(clima, "nomeestacao").Distinct());
            Assert.Equal(Enumerable.Range(1, 12).Cast<object>(), Banco.Coluna(clima, "indice_mes").Take(12));
            Assert.Equal("Argissolo Amarelo", clima.Rows[0]["classesolo"]);
            Assert.Equal(75, Banco.Valor(clima, 0, "cad"));
            // Row 16 is Cuiabá's May (16 - 12 = 4, month 5) and row 18 its July, matching the -61
            // and -78 of the single-station extracts.
            Assert.Equal(-61, Banco.Valor(clima, 16, "ret"));
            Assert.Equal(-78, Banco.Valor(clima, 18, "def"));

            Assert.Equal(12, Dao().selectClimaRelatorio(new Guid?[] { EstacaoCuiaba }).Rows.Count);
            // a null first entry is skipped, and no station chosen leaves the stations unfiltered
            Assert.Equal(new object[] { "Belém" }, Banco.Coluna(Dao().selectClimaRelatorio(new Guid?[] { null, EstacaoBelem }), "nomeestacao").Distinct());
            // An empty id array adds no station filter, so both stations give 24 rows.
            Assert.Equal(24, Dao().selectClimaRelatorio(new Guid?[0]).Rows.Count);
        }

        /// <summary>Cuiabá alone at municipality scale; Cuiabá and Várzea Grande together above it.</summary>
        [Theory]
        [InlineData(Util.EscalaLocal.Municipio, 5103403, null, "nome_municipio", "Cuiabá", "Cuiabá - MT")]
        [InlineData(Util.EscalaLocal.Microrregiao, 51017, null, "nome_microrregiao", "Cuiabá", "Cuiabá - MT")]
        [InlineData(Util.EscalaLocal.Mesorregiao, 5104, null, "nome_mesorregiao", "Centro-Sul Mato-grossense", "Centro-Sul Mato-grossense - MT")]
        [InlineData(Util.EscalaLocal.Estado, 51, null, "nome_estado", "Mato Grosso", "Mato Grosso")]
        [InlineData(Util.EscalaLocal.Regiao, 0, "Centro-Oeste", "nome_regiao", "Centro-Oeste", "Centro-Oeste")]
        public void Cada_escala_agrupa_e_filtra_os_graficos_e_relatorios(Util.EscalaLocal escala, int geocodigo, string regiao,
            string colunaLocal, string nomeLocal, string nomeRelatorio)
        {
            // At region scale the geocode is null and the region name filters. At other scales the
            // name passed in is null.
            int? gc = escala == Util.EscalaLocal.Regiao ? (int?)null : geocodigo;
            bool so = escala == Util.EscalaLocal.Municipio;
            GraficosDAO dao = Dao();

            DataTable[] porAno = {
                dao.selectEvolucaoManejo(gc, regiao, escala).ToTable(),
                dao.selectEvolucaoManejoPecuaria(gc, regiao, escala).ToTable(),
                dao.selectEvolucaoManejoAgricultura(gc, regiao, "Soja", escala).ToTable(),
                dao.selectEvolucaoAgriculturaArea(gc, regiao, escala, "Soja").ToTable(),
                dao.selectEvolucaoAgriculturaProducao(gc, regiao, escala, "Soja").ToTable(),
                dao.selectEvolucaoAgriculturaValorProducao(gc, regiao, escala, "Soja").ToTable(),
                dao.selectIVSRelatorio(gc, regiao, escala),
                dao.selectEvolucaoManejoPecuariaRelatorio(gc, regiao, escala),
                dao.selectPecuariaRelatorio(gc, regiao, escala),
                dao.selectAgriculturaRelatorio(gc, regiao, new Guid?[] { Soja }, new Util.TipoCultura[1], escala) };
            foreach (DataTable tabela in porAno)
            {
                Assert.Equal(nomeLocal, tabela.Rows[0][colunaLocal]);
                // Every per-year result covers four years except the IVS report, found by its
                // table name, which has only 2000 and 2010.
                Assert.Equal(tabela.TableName == "Índice de vulnerabilidade social" ? 2 : 4, tabela.Rows.Count);
            }

            // Row 1 is 2001. Above municipality scale the figures include Várzea Grande, for
            // example 151000 against Cuiabá's 120000.
            Assert.Equal(so ? 120000 : 151000, Banco.Valor(porAno[0], 1, "area_desmatada"));
            Assert.Equal(so ? 20000 : 21000, Banco.Valor(porAno[0], 1, "variacao_anual"));
            Assert.Equal(so ? 385000 : 442000, Banco.Valor(porAno[1], 1, "producao_pecuaria"));
            Assert.Equal(so ? 20000 : 21000, Banco.Valor(porAno[2], 1, "variacao_anual"));
            Assert.Equal(so ? 440 : 640, Banco.Valor(porAno[3], 1, "area_colhida"), 6);
            Assert.Equal(so ? 1100 : 1600, Banco.Valor(porAno[4], 1, "producao"));
            Assert.Equal(so ? 550 : 800, Banco.Valor(porAno[5], 1, "valor_monetario"));
            Assert.Equal(so ? 0.22 : 0.26, Banco.Valor(porAno[6], 1, "ivsgeral"), 9);
            Assert.Equal(so ? 385000 : 442000, Banco.Valor(porAno[7], 1, "producaopecuaria"));
            Assert.Equal(so ? 1200 : 1500, Banco.Valor(porAno[8], 1, "intensificacaopasto"));
            // Above municipality scale the stocking rate is the aggregated herd of 442000 head
            // divided by 445000.
            Assert.Equal(so ? 1.1 : 442000.0 / 445000, Banco.Valor(porAno[8], 1, "taxalotacaoatual"), 9);
            Assert.Equal(so ? 1100 : 1600, Banco.Valor(porAno[9], 1, "producaoagricultura"));

            DataTable relatorio = dao.selectEvolucaoManejoRelatorio(gc, regiao, escala);
            Assert.Equal(nomeRelatorio, relatorio.Rows[0]["nomelocal"]);
            // The report has a geocodigo column at every scale except region.
            Assert.Equal(escala != Util.EscalaLocal.Regiao, relatorio.Columns.Contains("geocodigo"));
            Assert.Equal(so ? 120000 : 151000, Banco.Valor(relatorio, 1, "areadesmatadatotal"));

            // Climate queries follow the station text, so they return the same twelve months at
            // every scale.
            string[] estacao = { "Cuiabá (151" };
            Assert.Equal("Latossolo Vermelho", dao.selectTipoSolo(gc, regiao, escala, estacao[0]));
            Assert.Equal(12, dao.selectFatoresMeteorologicos(gc, regiao, escala, estacao[0]).Count);
            Assert.Equal(12, dao.selectBalancoHidricoExtratoSimples(gc, regiao, escala, estacao[0]).Count);
            Assert.Equal(12, dao.selectBalancoHidricoExtratoCompleto(gc, regiao, escala, estacao[0]).Count);
            Assert.Equal(12, dao.selectBalancoHidricoArmazenamento(gc, regiao, escala, estacao[0]).Count);
            Assert.Equal(12, dao.selectBalancoHidricoEntradasSaidas(gc, regiao, escala, estacao[0]).Count);
        }

        /// <summary>
        /// Region scale with a null name filters on a region name and matches nothing, so the
        /// chart, report and climate queries all come back empty.
        /// </summary>
        [Fact]
        public void Regiao_sem_nome_procura_o_nome_vazio()
        {
            GraficosDAO dao = Dao();
            Assert.Equal(0, dao.selectEvolucaoManejo(null, null, Util.EscalaLocal.Regiao).Count);
            Assert.Empty(dao.selectAgriculturaRelatorio(null, null, new Guid?[0], new Util.TipoCultura[0], Util.EscalaLocal.Regiao).Rows);
            Assert.Equal(0, dao.selectFatoresMeteorologicos(null, null, Util.EscalaLocal.Regiao, "Belém (10").Count);
        }
    }
}

/*
 * Tests LocalDAO.selectLocal against the database reached through the persistencia field inherited
 * from TesteBanco. Busca holds every argument of that long call as a public field with a default,
 * Executar passes them in order, and Lugares reduces the resulting table to the column of place
 * names. Each test changes only the fields its case needs through an object initializer, then
 * compares the places returned with the ones it expects. Each Busca gets its own arrays from the
 * field initializers, so changing a slot in one search leaves the others unchanged.
 */
using System;
using System.Data;
using System.Linq;
using PERSISTENCIA;
using Utilitarios;
using Xunit;
using A = Utilitarios.Util.Amostragem;

namespace DAO.Tests
{
    /// <summary>The arguments of LocalDAO's long selectLocal, with no filter: the municipalities of
    /// Mato Grosso (Cuiabá and Várzea Grande), one crop slot, every period open.</summary>
    class Busca
    {
        /// <summary>
        /// Only GeocodigoEstado gets the initializer 51; the three other nullable codes in this
        /// declaration start as null.
        /// </summary>
        public int? gcMunicipio, GeocodigoMicrorregiao, GeocodigoMesorregiao, GeocodigoEstado = 51;
        public string NomeRegiao;
        /// <summary>
        /// Searches at state scale and groups by municipality, which makes Lugares read the
        /// "Município" column unless a test changes escalaAgrupamento.
        /// </summary>
        public Util.EscalaLocal escalaConsulta = Util.EscalaLocal.Estado, escalaAgrupamento = Util.EscalaLocal.Municipio;
        public string filtroArea = "";
        public int producaoInicio = 2000, producaoFim = 2010, manejoInicio = 2000, manejoFim = 2010, ivsInicio = 2000, ivsFim = 2010, climaInicio = 1, climaFim = 12;
        public Guid?[] idCultura = { null };
        public Util.TipoCultura[] tipoCultura = { Util.TipoCultura.ProducaoLeite };
        public A[] amostragemProducao = { A.Nenhum }, amostragemValorProducao = { A.Nenhum }, amostragemAreaPerdida = { A.Nenhum };
        public string[] filtroProducao = { "" }, filtroValorProducao = { "" }, filtroAreaPlantada = { "" }, filtroAreaColhida = { "" }, filtroAreaPerdida = { "" };
        /// <summary>
        /// Sampling fields with no initializer start as default(A); tests set A.Media or A.Soma
        /// here when the filter must apply to an aggregate.
        /// </summary>
        public A amostragemPecuariaProducao, amostragemPecuariaIncrementoProducao, amostragemPecuariaTaxaLotacao;
        public string filtroPecuariaProducao = "", filtroPecuariaIncrementoProducao = "", filtroPecuariaTaxaLotacao = "";
        public A amostragemIncrementoAreaDesmatada, amostragemIncrementoAreaFloresta;
        public string filtroIncrementoAreaDesmatada = "", filtroIncrementoAreaFloresta = "";
        public string filtroAreaDesmatada = "", filtroAreaAntropizada = "", filtroAreaFloresta = "", filtroAreaHidrografia = "";
        public A amostragemClimaTemp, amostragemClimaPrec;
        public string filtroClimaTemp = "", filtroClimaPrec = "";
        public A amostragemIVSGeral, amostragemIVSTrabalhoRenda, amostragemIVSCapitalHumano;
        public string filtroIVSGeral = "", filtroIVSTrabalhoRenda = "", filtroIVSCapitalHumano = "";
        /// <summary>
        /// Five families of increments with one slot each; the index is the familia argument of the
        /// theory below, and the matching filters in filtroIncremento share that index.
        /// </summary>
        public A[][] amostragemIncremento = { new[] { A.Nenhum }, new[] { A.Nenhum }, new[] { A.Nenhum }, new[] { A.Nenhum }, new[] { A.Nenhum } };
        public string[][] filtroIncremento = { new[] { "" }, new[] { "" }, new[] { "" }, new[] { "" }, new[] { "" } };

        /// <summary>
        /// Builds a fresh LocalDAO on every call; the ref points at this method's own parameter, so
        /// anything LocalDAO assigns to it never reaches the caller's persistencia.
        /// </summary>
        public DataTable Executar(Persistencia persistencia)
        {
            // Arguments are positional and many share a type, so a swapped pair still compiles;
            // the order here must track the parameter list exactly. Seven sampling and filter
            // pairs are fixed to A.Nenhum and "", so no test here can reach them.
            return new LocalDAO(ref persistencia).selectLocal(gcMunicipio, GeocodigoMicrorregiao, GeocodigoMesorregiao, GeocodigoEstado, NomeRegiao,
                escalaConsulta, escalaAgrupamento, filtroArea, producaoInicio, producaoFim, manejoInicio, manejoFim, ivsInicio, ivsFim, climaInicio, climaFim,
                idCultura, tipoCultura, amostragemProducao, filtroProducao, amostragemValorProducao, filtroValorProducao, filtroAreaPlantada, filtroAreaColhida,
                amostragemAreaPerdida, filtroAreaPerdida, amostragemPecuariaProducao, filtroPecuariaProducao,
                amostragemPecuariaIncrementoProducao, filtroPecuariaIncrementoProducao, amostragemPecuariaTaxaLotacao, filtroPecuariaTaxaLotacao,
                amostragemIncrementoAreaDesmatada, amostragemIncrementoAreaFloresta, filtroIncrementoAreaDesmatada, filtroIncrementoAreaFloresta,
                filtroAreaDesmatada, filtroAreaAntropizada, filtroAreaFloresta, filtroAreaHidrografia,
                amostragemClimaTemp, filtroClimaTemp, amostragemClimaPrec, filtroClimaPrec, A.Nenhum, "", A.Nenhum, "", A.Nenhum, "", A.Nenhum, "", A.Nenhum, "", A.Nenhum, "",
                amostragemIVSGeral, filtroIVSGeral, amostragemIVSTrabalhoRenda, filtroIVSTrabalhoRenda, amostragemIVSCapitalHumano, filtroIVSCapitalHumano, A.Nenhum, "",
                amostragemIncremento[0], filtroIncremento[0], amostragemIncremento[1], filtroIncremento[1], amostragemIncremento[2], filtroIncremento[2],
                amostragemIncremento[3], filtroIncremento[3], amostragemIncremento[4], filtroIncremento[4]);
        }

        /// <summary>The names of the places found, under the heading of the grouping scale.</summary>
        public object[] Lugares(Persistencia persistencia)
        {
            // Any grouping scale other than Municipio reads the "Estado" column, so a search
            // grouped by another scale would look up a heading it may not have.
            return Banco.Coluna(Executar(persistencia), escalaAgrupamento == Util.EscalaLocal.Municipio ? "Município" : "Estado");
        }
    }

    public class SelectLocalTests : TesteBanco
    {
        /// <summary>
        /// Must equal the soja crop id in the test data, or every search by id finds nothing.
        /// </summary>
        static readonly Guid Soja = new Guid("40000000-0000-0000-0000-000000000001");
        /// <summary>
        /// Nenhum is the empty result that tests expect when no place passes the filters.
        /// </summary>
        static readonly object[] Cuiaba = { "Cuiabá" }, VarzeaGrande = { "Várzea Grande" }, Nenhum = new object[0];

        [Fact]
        public void J4_lugares_que_atendem_aos_filtros()
        {
            // With no filter both municipalities come back, and Assert.Equal compares element by
            // element, so their order in the result also matters.
            Assert.Equal(new object[] { "Cuiabá", "Várzea Grande" }, new Busca().Lugares(persistencia));

            // Production above 1000 over 2001–2002 keeps Cuiabá only, whose full row is checked
            // next.
            DataTable lugares = new Busca { idCultura = new Guid?[] { Soja }, filtroProducao = new[] { "> 1000" }, producaoInicio = 2001, producaoFim = 2002 }.Executar(persistencia);
            Assert.Equal(Cuiaba, Banco.Coluna(lugares, "Município"));
            // The row holds the municipality, micro-region, meso-region and state codes, the name,
            // the area in hectares, then the state name, abbreviation and the names of the larger
            // divisions.
            Assert.Equal(new object[] { 5103403, 51017, 5104, 51, "Cuiabá", 350000.0, "Mato Grosso", "MT", "Cuiabá", "Centro-Sul Mato-grossense", "Centro-Oeste" },
                lugares.Rows[0].ItemArray);
            Assert.Equal("Área\nMunicípio (hectare)", lugares.Columns[5].ColumnName);
        }

        [Fact]
        public void Producao_valor_e_area_perdida_em_cada_amostragem()
        {
            Guid?[] soja = { Soja };
            // The same production threshold under different samplings picks different places: a
            // mean under 500 picks Várzea Grande, a sum over 2000 picks Cuiabá.
            Assert.Equal(Cuiaba, new Busca { idCultura = soja, filtroProducao = new[] { "> 1000" }, producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(VarzeaGrande, new Busca { idCultura = soja, amostragemProducao = new[] { A.Media }, filtroProducao = new[] { "< 500" }, producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(Cuiaba, new Busca { idCultura = soja, amostragemProducao = new[] { A.Soma }, filtroProducao = new[] { "> 2000" }, producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(VarzeaGrande, new Busca { tipoCultura = new[] { Util.TipoCultura.Permanente }, filtroProducao = new[] { "< 40" }, producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(Cuiaba, new Busca { idCultura = soja, filtroValorProducao = new[] { "> 500" }, producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(Cuiaba, new Busca { idCultura = soja, filtroAreaPerdida = new[] { "> 100" }, producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            // The filter that matched Cuiabá over 2001–2002 finds no place when the range is 2000
            // alone.
            Assert.Equal(Nenhum, new Busca { idCultura = soja, filtroProducao = new[] { "> 1000" }, producaoInicio = 2000, producaoFim = 2000 }.Lugares(persistencia));
        }

        [Fact]
        public void Area_plantada_ou_colhida_por_tipo_e_por_id()
        {
            Assert.Equal(Cuiaba, new Busca { tipoCultura = new[] { Util.TipoCultura.Temporaria }, filtroAreaPlantada = new[] { "> 500" }, producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(Cuiaba, new Busca { tipoCultura = new[] { Util.TipoCultura.Permanente }, filtroAreaColhida = new[] { "> 30" }, producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            // Both area filters must hold together: only Várzea Grande has planted area under 300
            // and harvested area over 100.
            Assert.Equal(VarzeaGrande, new Busca { idCultura = new Guid?[] { Soja }, filtroAreaPlantada = new[] { "< 300" }, filtroAreaColhida = new[] { "> 100" },
                producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
        }

        /// <summary>Soja from 2001 to 2002. Cuiabá: production +100 and +200; Várzea Grande +100 and -50.
        /// Value and planted area are half the production, harvested area 0.4 and lost area 0.1 of it.</summary>
        [Theory]
        [InlineData(0, A.Nenhum, "> 150", "Cuiabá")]
        [InlineData(1, A.Nenhum, "> 75", "Cuiabá")]
        [InlineData(2, A.Soma, "> 100", "Cuiabá")]
        [InlineData(3, A.Media, "< 30", "Várzea Grande")]
        [InlineData(4, A.Nenhum, "< 0", "Várzea Grande")]
        public void Cada_incremento_da_agricultura(int familia, A amostragem, string filtro, string lugar)
        {
            Busca busca = new Busca { idCultura = new Guid?[] { Soja }, producaoInicio = 2001, producaoFim = 2002 };
            // Replaces only this family's slot; the other four keep A.Nenhum and an empty filter,
            // so each case tests one family alone.
            busca.amostragemIncremento[familia] = new[] { amostragem };
            busca.filtroIncremento[familia] = new[] { filtro };
            // With the data in the summary, each case is built so one municipality passes; family
            // 4 asks for a value below zero, which Várzea Grande's -50 year can give and Cuiabá's
            // two rises cannot.
            Assert.Equal(new object[] { lugar }, busca.Lugares(persistencia));
        }

        [Fact]
        public void Dois_incrementos_da_mesma_cultura_juntam_o_ano_anterior_uma_vez()
        {
            // Filters two families of the same crop in one search; the expected result shows that
            // both conditions still combine correctly.
            Busca busca = new Busca { idCultura = new Guid?[] { Soja }, producaoInicio = 2001, producaoFim = 2002 };
            busca.filtroIncremento[0] = new[] { "> 150" };
            busca.filtroIncremento[1] = new[] { "> 75" };
            // Only Cuiabá passes both thresholds, the same place each filter picks alone in cases
            // 0 and 1.
            Assert.Equal(Cuiaba, busca.Lugares(persistencia));
        }

        [Fact]
        public void Rebanho_incremento_e_taxa_de_lotacao()
        {
            // Herd filters use the production period, so producaoInicio and producaoFim bound them
            // as well.
            Assert.Equal(Cuiaba, new Busca { filtroPecuariaProducao = "> 100000", producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(Cuiaba, new Busca { filtroPecuariaIncrementoProducao = "> 10000", producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            // Combines an averaged increment under 10000 with a herd above 50000, which only
            // Várzea Grande meets.
            Assert.Equal(VarzeaGrande, new Busca { amostragemPecuariaIncrementoProducao = A.Media, filtroPecuariaIncrementoProducao = "< 10000",
                filtroPecuariaProducao = "> 50000", producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(Cuiaba, new Busca { filtroPecuariaTaxaLotacao = "> 1", producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
            // The same stocking-rate measure splits the two places around 1: Cuiabá above it
            // without sampling, Várzea Grande below it as a mean.
            Assert.Equal(VarzeaGrande, new Busca { amostragemPecuariaTaxaLotacao = A.Media, filtroPecuariaTaxaLotacao = "< 1", producaoInicio = 2001, producaoFim = 2002 }.Lugares(persistencia));
        }

        [Fact]
        public void Uso_da_terra_areas_e_incrementos()
        {
            // Land-use filters read the manejo range; the next line shows the same filter over
            // 2000 alone matches nothing.
            Assert.Equal(Cuiaba, new Busca { filtroAreaDesmatada = "> 100000", manejoInicio = 2001, manejoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(Nenhum, new Busca { filtroAreaDesmatada = "> 100000", manejoInicio = 2000, manejoFim = 2000 }.Lugares(persistencia));
            // Hydrography and anthropized-area filters must both hold, leaving Várzea Grande.
            Assert.Equal(VarzeaGrande, new Busca { filtroAreaHidrografia = "< 6000", filtroAreaAntropizada = "< 40000", manejoInicio = 2001, manejoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(Cuiaba, new Busca { filtroAreaFloresta = "> 100000", manejoInicio = 2001, manejoFim = 2002 }.Lugares(persistencia));
            Assert.Equal(Cuiaba, new Busca { filtroIncrementoAreaDesmatada = "> 5000", manejoInicio = 2001, manejoFim = 2002 }.Lugares(persistencia));
            // With A.Soma the summed forest increment must stay above -5000, which only Várzea
            // Grande does.
            Assert.Equal(VarzeaGrande, new Busca { amostragemIncrementoAreaFloresta = A.Soma, filtroIncrementoAreaFloresta = "> -5000", manejoInicio = 2001, manejoFim = 2002 }.Lugares(persistencia));
        }

        [Fact]
        public void Clima_das_estacoes_do_lugar_no_periodo()
        {
            // only Cuiabá has a station
            Assert.Equal(Cuiaba, new Busca { amostragemClimaTemp = A.Media, filtroClimaTemp = "> 25" }.Lugares(persistencia));
            // The mean temperature lies between 25 and 27, so raising the threshold to 27 removes
            // Cuiabá.
            Assert.Equal(Nenhum, new Busca { amostragemClimaTemp = A.Media, filtroClimaTemp = "> 27" }.Lugares(persistencia));
            // The summed precipitation over climate periods 1 to 3 lies between 600 and 700, as
            // the next line shows.
            Assert.Equal(Cuiaba, new Busca { amostragemClimaPrec = A.Soma, filtroClimaPrec = "> 600", climaInicio = 1, climaFim = 3 }.Lugares(persistencia));
            Assert.Equal(Nenhum, new Busca { amostragemClimaPrec = A.Soma, filtroClimaPrec = "> 700", climaInicio = 1, climaFim = 3 }.Lugares(persistencia));
            // Without a sampling choice, "> 200" matches in periods 1 to 3 but, on the next line,
            // not in periods 4 to 12.
            Assert.Equal(Cuiaba, new Busca { filtroClimaPrec = "> 200", climaInicio = 1, climaFim = 3 }.Lugares(persistencia));
            Assert.Equal(Nenhum, new Busca { filtroClimaPrec = "> 200", climaInicio = 4, climaFim = 12 }.Lugares(persistencia));
        }

        [Fact]
        public void IVS_no_municipio_e_no_estado()
        {
            Assert.Equal(Cuiaba, new Busca { filtroIVSGeral = "< 0.35", ivsInicio = 2000, ivsFim = 2000 }.Lugares(persistencia));
            Assert.Equal(Cuiaba, new Busca { amostragemIVSGeral = A.Media, filtroIVSGeral = "< 0.3" }.Lugares(persistencia));

            // by state, each in its region: Mato Grosso averages 0.35 (geral), 0.30 (trabalho e renda), 0.40 (capital humano) in 2000; Pará 0.45, 0.40, 0.50
            foreach (string regiao in new[] { "Centro-Oeste", "Norte" })
            {
                // Worked check: Mato Grosso has 0.35 under 0.4 and 0.30 under 0.35, so it passes;
                // Pará's 0.45 fails, and as the only state searched in Norte it leaves that region
                // empty.
                object[] esperado = regiao == "Norte" ? Nenhum : new object[] { "Mato Grosso" };
                Assert.Equal(esperado, new Busca { escalaConsulta = Util.EscalaLocal.Regiao, NomeRegiao = regiao, escalaAgrupamento = Util.EscalaLocal.Estado,
                    ivsInicio = 2000, ivsFim = 2000, filtroIVSGeral = "< 0.4", filtroIVSTrabalhoRenda = "< 0.35" }.Lugares(persistencia));
                Assert.Equal(esperado, new Busca { escalaConsulta = Util.EscalaLocal.Regiao, NomeRegiao = regiao, escalaAgrupamento = Util.EscalaLocal.Estado,
                    ivsInicio = 2000, ivsFim = 2000, amostragemIVSCapitalHumano = A.Media, filtroIVSCapitalHumano = "< 0.45" }.Lugares(persistencia));
                // Joins a plain filter and an averaged one; Mato Grosso passes both with 0.35 and
                // 0.40, Pará fails both with 0.45 and 0.50.
                Assert.Equal(esperado, new Busca { escalaConsulta = Util.EscalaLocal.Regiao, NomeRegiao = regiao, escalaAgrupamento = Util.EscalaLocal.Estado,
                    ivsInicio = 2000, ivsFim = 2000, filtroIVSGeral = "< 0.4", amostragemIVSCapitalHumano = A.Media, filtroIVSCapitalHumano = "< 0.45" }.Lugares(persistencia));
            }
        }

        [Fact]
        public void Filtro_da_area_do_lugar()
        {
            Assert.Equal(Cuiaba, new Busca { filtroArea = "> 100000" }.Lugares(persistencia));
            DataTable estado = new Busca { escalaConsulta = Util.EscalaLocal.Regiao, NomeRegiao = "Centro-Oeste", escalaAgrupamento = Util.EscalaLocal.Estado,
                filtroArea = "> 400000" }.Executar(persistencia);
            // Grouped by state, the area comes under the state heading, and Mato Grosso's 445000
            // passes "> 400000".
            Assert.Equal(new object[] { 445000.0 }, Banco.Coluna(estado, "Área\nEstado (hectare)"));
            // The same area filter in Norte returns no state.
            Assert.Equal(Nenhum, new Busca { escalaConsulta = Util.EscalaLocal.Regiao, NomeRegiao = "Norte", escalaAgrupamento = Util.EscalaLocal.Estado,
                filtroArea = "> 400000" }.Lugares(persistencia));
        }
    }
}

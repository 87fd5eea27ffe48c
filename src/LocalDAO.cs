/*
 * Builds SQL Server queries against the local table and its linked production, land-management,
 * climate and social-vulnerability data, runs them through the connection held by Persistencia,
 * and returns the rows as DataTables. The large selectLocal overload assembles one statement from
 * separate text pieces (select list, inner joins, previous-year left joins, where, having, group
 * by, order by), choosing each piece by the query scale and the grouping scale. It then appends
 * each filter section by section and combines the pieces in a single format call. The remaining
 * methods run fixed lookups whose where text depends only on the scale.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using PERSISTENCIA;
using Utilitarios;

namespace DAO
{
    /// <summary>
    /// Data-access class for location lookups. Every method creates its command, adapter and result
    /// table in the shared instance fields at the start of the call and disposes them in its
    /// finally block, so those fields are meaningful only while a call is running.
    /// </summary>
    public class LocalDAO
    {
        /// <summary>
        /// Source of the SqlConnection that every command here is bound to. The class never opens
        /// or closes this connection itself.
        /// </summary>
        private Persistencia _persistencia;
        /// <summary>
        /// Per-call working objects that each method overwrites at its start. Because they are
        /// fields rather than locals, two calls running on the same instance at once would share
        /// them.
        /// </summary>
        DataTable retdt;
        SqlCommand sqlcommand;
        SqlDataAdapter sqlda;

        /// <summary>
        /// The ref keyword only affects this call: the constructor copies the current reference, so
        /// pointing the caller's variable at another Persistencia later does not change the one
        /// stored here.
        /// </summary>
        public LocalDAO(ref Persistencia persistencia)
        {
            _persistencia = persistencia;
        }

        /// <summary>
        /// Returns one row per location unit at the escalaAgrupamento scale, limited to the unit
        /// chosen by escalaConsulta and to the units whose data pass every non-empty filter. Each
        /// filter string is appended as-is after its SQL expression, so it must be a complete
        /// comparison such as "&gt; 1000" or "between 10 and 20". An empty string turns that filter
        /// off. The crop arrays are read by the same index i, so each one must be at least as long
        /// as the loop that reads it.
        /// </summary>
        public DataTable selectLocal(Nullable<int> gcMunicipio, Nullable<int> GeocodigoMicrorregiao, Nullable<int> GeocodigoMesorregiao, Nullable<int> GeocodigoEstado, String NomeRegiao, Util.EscalaLocal escalaConsulta, Util.EscalaLocal escalaAgrupamento,
            string filtroArea,
            int tempoProducaoInicio, int tempoProducaoFim, int tempoManejoInicio, int tempoManejoFim, int tempoIVSInicio, int tempoIVSFim, int tempoClimaInicio, int tempoClimaFim,
            Nullable<Guid>[] idCultura, Util.TipoCultura[] tipoCultura, Util.Amostragem[] amostragemProducao, string[] filtroProducao,
            Util.Amostragem[] amostragemValorProducao, string[] filtroValorProducao, string[] filtroAreaPlantada, string[] filtroAreaColhida,
            Util.Amostragem[] amostragemAreaPerdida, string[] filtroAreaPerdida,
            Util.Amostragem amostragemPecuariaProducao, string filtroPecuariaProducao,
            Util.Amostragem amostragemPecuariaIncrementoProducao, string filtroPecuariaIncrementoProducao,
            Util.Amostragem amostragemPecuariaTaxaLotacao, string filtroPecuariaTaxaLotacao,
            Util.Amostragem amostragemIncrementoAreaDesmatada, Util.Amostragem amostragemIncrementoAreaFloresta,
            string filtroIncrementoAreaDesmatada, string filtroIncrementoAreaFloresta,
            string filtroAreaDesmatada, string filtroAreaAntropizada, string filtroAreaFloresta, string filtroAreaHidrografia,
            Util.Amostragem amostragemClimaTemp, string filtroClimaTemp, Util.Amostragem amostragemClimaPrec, string filtroClimaPrec,
            Util.Amostragem amostragemClimaEtp, string filtroClimaEtp, Util.Amostragem amostragemClimaArm, string filtroClimaArm,
            Util.Amostragem amostragemClimaAlt, string filtroClimaAlt, Util.Amostragem amostragemClimaEtr, string filtroClimaEtr,
            Util.Amostragem amostragemClimaDef, string filtroClimaDef, Util.Amostragem amostragemClimaExc, string filtroClimaExc,
            Util.Amostragem amostragemIVSGeral, string filtroIVSGeral, Util.Amostragem amostragemIVSTrabalhoRenda, string filtroIVSTrabalhoRenda,
            Util.Amostragem amostragemIVSCapitalHumano, string filtroIVSCapitalHumano,
            Util.Amostragem amostragemIVSInfraestruturaUrbana, string filtroIVSInfraestruturaUrbana,
            Util.Amostragem[] amostragemIncrementoProducaoAgricola, string[] filtroIncrementoProducaoAgricola,
            Util.Amostragem[] amostragemIncrementoValorProducaoAgricola, string[] filtroIncrementoValorProducaoAgricola,
            Util.Amostragem[] amostragemIncrementoAreaPlantada, string[] filtroIncrementoAreaPlantada,
            Util.Amostragem[] amostragemIncrementoAreaColhida, string[] filtroIncrementoAreaColhida,
            Util.Amostragem[] amostragemIncrementoAreaPerdida, string[] filtroIncrementoAreaPerdida)
        {
            // The catch rethrows the original exception unchanged with a bare throw, which keeps
            // its stack trace. The finally block runs on both the return path and the rethrow
            // path.
            try
            {
                #region Variáveis

                //Variáveis dos dados em geral
                retdt = new DataTable("Local");
                // The adapter wraps this command object, so the text and parameters added to
                // sqlcommand below are what Fill executes later.
                sqlcommand = new SqlCommand();
                // Raises the timeout from the ADO.NET default of 30 seconds to 300 seconds,
                // because the correlated exists subqueries built below can run long on large
                // tables.
                sqlcommand.CommandTimeout = 300;
                sqlda = new SqlDataAdapter(sqlcommand);
                // The statement is kept in separate pieces so that any section can add to its
                // join, where, having or group by text in any order; the pieces are combined only
                // at the end. Each piece starts empty, and the empty check on a piece decides both
                // whether an "and" separator is needed and whether a keyword is added.
                String select_local = String.Empty;
                String inner_join_local = String.Empty;
                String left_outer_join_local = String.Empty;
                String where = String.Empty;
                String having = String.Empty;
                String having_clima = String.Empty;
                String group_by = String.Empty;
                String order_by = String.Empty;

                //Variáveis para os inner join dos dados pesquisados
                Boolean teste_inner_join_producao = false;
                Boolean teste_inner_join_manejo = false;
                Boolean teste_inner_join_clima = false;
                Boolean teste_inner_join_ivs = false;

                #endregion

                #region Inicializações

                // Fill opens this connection if it is closed and closes it again afterwards; if
                // the connection is already open it is left open.
                sqlcommand.Connection = _persistencia.SqlConnection;

                // Picks the select columns for the grouping scale. Each branch selects the unit's
                // own code and names plus the codes and names of its parent units, and computes
                // the unit's area with a correlated subquery. All names in the select list must
                // also appear in the group_by text built below.
                switch (escalaAgrupamento)
                {
                    case Util.EscalaLocal.Municipio:
                        // Municipality area is re-summed over every local row with the same
                        // municipality code, not read from the current row. If two rows share one
                        // code with 100 and 40 ha, area_municipio is 140.
                        select_local +=
                            @"   local.geocodigo_municipio         
                                ,local.geocodigo_microrregiao      
                                ,local.geocodigo_mesorregiao       
                                ,local.geocodigo_estado            
                                ,local.nome_municipio              
                                ,(select sum(localarea.area_municipio) 
                                        from local localarea 
                                        where 
                                            localarea.geocodigo_municipio = local.geocodigo_municipio 
                                        group by 
                                            localarea.geocodigo_municipio) as area_municipio   
                                ,local.nome_estado                 
                                ,local.nome_uf                     
                                ,local.nome_microrregiao           
                                ,local.nome_mesorregiao            
                                ,local.nome_regiao              ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        // The microregion area adds area_municipio over all of its rows. For three
                        // municipalities of 100, 250 and 150 ha the result is 500. Mesoregion,
                        // state and region areas below follow the same pattern.
                        select_local +=
                            @"   local.geocodigo_microrregiao       
                                ,local.geocodigo_estado            
                                ,local.nome_microrregiao           
                                ,(select sum(localarea.area_municipio) 
                                        from local localarea 
                                        where 
                                            localarea.geocodigo_microrregiao = local.geocodigo_microrregiao 
                                        group by 
                                            localarea.geocodigo_microrregiao) as area_microrregiao   
                                ,local.nome_estado                 
                                ,local.nome_regiao                  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        select_local +=
                            @"   local.geocodigo_mesorregiao    
                                ,local.geocodigo_estado        
                                ,local.nome_mesorregiao        
                                ,(select sum(localarea.area_municipio) 
                                        from local localarea 
                                        where 
                                            localarea.geocodigo_mesorregiao = local.geocodigo_mesorregiao 
                                        group by 
                                            localarea.geocodigo_mesorregiao) as area_mesorregiao   
                                ,local.nome_estado                 
                                ,local.nome_regiao              ";
                        break;
                    case Util.EscalaLocal.Estado:
                        select_local +=
                            @"   local.geocodigo_estado     
                                ,local.nome_estado         
                                ,(select sum(localarea.area_municipio) 
                                        from local localarea 
                                        where 
                                            localarea.geocodigo_estado = local.geocodigo_estado 
                                        group by 
                                            localarea.geocodigo_estado) as area_estado   
                                ,local.nome_regiao      ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        select_local +=
                            @"   local.nome_regiao          
                                ,(select sum(localarea.area_municipio) 
                                        from local localarea 
                                        where 
                                            localarea.nome_regiao = local.nome_regiao 
                                        group by localarea.nome_regiao) as area_regiao  ";
                        break;
                }

                //Group by
                switch (escalaAgrupamento)
                {
                    // Lists the same non-aggregate local columns as the matching select branch,
                    // because the outer query is grouped and every selected column must be
                    // grouped. Crop columns are appended later with a leading comma, so this text
                    // must never end with a separator.
                    case Util.EscalaLocal.Municipio:
                        group_by +=
                            @"   local.nome_municipio               
                                ,local.geocodigo_municipio         
                                ,local.area_municipio              
                                ,local.nome_microrregiao           
                                ,local.geocodigo_microrregiao      
                                ,local.nome_mesorregiao            
                                ,local.geocodigo_mesorregiao       
                                ,local.nome_estado                 
                                ,local.geocodigo_estado            
                                ,local.nome_regiao                 
                                ,local.nome_uf                  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        group_by +=
                            @"   local.nome_microrregiao            
                                ,local.geocodigo_microrregiao      
                                ,local.nome_estado                 
                                ,local.geocodigo_estado            
                                ,local.nome_regiao              ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        group_by +=
                            @"   local.nome_mesorregiao             
                                ,local.geocodigo_mesorregiao       
                                ,local.nome_estado                 
                                ,local.geocodigo_estado            
                                ,local.nome_regiao              ";
                        break;
                    case Util.EscalaLocal.Estado:
                        group_by +=
                            @"   local.nome_estado              
                                ,local.geocodigo_estado        
                                ,local.nome_regiao          ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        group_by +=
                            @"   local.nome_regiao       ";
                        break;
                }
                // Sorts by unit name and then by state name, so units with the same name in
                // different states keep a stable order.
                switch (escalaAgrupamento)
                {
                    case Util.EscalaLocal.Municipio:
                        order_by +=
                            @"   local.nome_municipio       
                                ,local.nome_estado      ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        order_by +=
                            @"   local.nome_microrregiao    
                                ,local.nome_estado      ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        order_by +=
                            @"   local.nome_mesorregiao            
                                ,local.nome_estado      ";
                        break;
                    case Util.EscalaLocal.Estado:
                        order_by +=
                            @"   local.nome_estado       ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        order_by +=
                            @"   local.nome_regiao      ";
                        break;
                }
                // order_by is empty only when escalaAgrupamento matches none of the five cases,
                // and then no order clause is emitted.
                if (order_by != String.Empty)
                {
                    order_by = String.Format(" order by {0}", order_by);
                }

                //Where
                switch (escalaConsulta)
                {
                    // escalaConsulta chooses the single unit that limits the search, for example
                    // one state, while escalaAgrupamento chooses the unit each row represents.
                    // Every condition here and below uses the same pattern: add " and " only if
                    // where already has text, then add the condition.
                    case Util.EscalaLocal.Regiao:
                        if (where != String.Empty) where += " and ";
                        where += " nome_regiao = @NomeRegiao ";
                        // The region name goes through a parameter, and a null name is sent as
                        // DBNull.Value. The numeric codes below are formatted straight into the
                        // text.
                        sqlcommand.Parameters.Add("@NomeRegiao", SqlDbType.NVarChar).Value = (object)NomeRegiao ?? DBNull.Value;
                        break;
                    // For the Estado, Mesorregiao, Microrregiao and Municipio query scales, the
                    // matching nullable code must have a value. Reading .Value on an empty
                    // Nullable throws InvalidOperationException before any SQL is run.
                    case Util.EscalaLocal.Estado:
                        if (where != String.Empty) where += " and ";
                        where += String.Format(" geocodigo_estado = {0} ", GeocodigoEstado.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        if (where != String.Empty) where += " and ";
                        where += String.Format(" geocodigo_mesorregiao = {0} ", GeocodigoMesorregiao.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        if (where != String.Empty) where += " and ";
                        where += String.Format(" geocodigo_microrregiao = {0} ", GeocodigoMicrorregiao.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        if (where != String.Empty) where += " and ";
                        where += String.Format(" geocodigo_municipio = {0} ", gcMunicipio.Value);
                        break;
                }
                // Compares the total area of the grouping unit with filtroArea. For grouped scales
                // the sum is recomputed with the same correlated subquery used in the select list.
                // For example, with Estado grouping and filtroArea "> 500" this keeps states whose
                // municipal areas add up to more than 500.
                if (filtroArea != String.Empty)
                {
                    if (where != String.Empty) where += " and ";
                    switch (escalaAgrupamento)
                    {
                        case Util.EscalaLocal.Regiao:
                            where += String.Format(
                            @"(select 
                                  sum(area_municipio) 
                                from local l
                                where 
                                   l.nome_regiao = local.nome_regiao 
                                group by 
                                  l.nome_regiao) {0}      ", filtroArea);
                            break;
                        case Util.EscalaLocal.Estado:
                            where += String.Format(
                            @"(select 
                                  sum(area_municipio) 
                                from local l
                                where 
                                   l.geocodigo_estado = local.geocodigo_estado 
                                group by 
                                  l.geocodigo_estado) {0}      ", filtroArea);
                            break;
                        case Util.EscalaLocal.Mesorregiao:
                            where += String.Format(
                            @"(select 
                                  sum(area_municipio) 
                                from local l
                                where 
                                   l.geocodigo_mesorregiao = local.geocodigo_mesorregiao 
                                group by 
                                  l.geocodigo_mesorregiao) {0}      ", filtroArea);
                            break;
                        case Util.EscalaLocal.Microrregiao:
                            where += String.Format(
                            @"(select 
                                  sum(area_municipio) 
                                from local l
                                where 
                                   l.geocodigo_microrregiao = local.geocodigo_microrregiao 
                                group by 
                                  l.geocodigo_microrregiao) {0}      ", filtroArea);
                            break;
                        // At municipality scale the row's own area_municipio is compared directly,
                        // with no re-summing over rows that share the code.
                        case Util.EscalaLocal.Municipio:
                            where += String.Format(" area_municipio {0} ", filtroArea);
                            break;
                    }
                }

                #endregion

                #region Filtros dos inner join dos dados pesquisados

                // The production joins are needed when any crop slot has a culture or a production
                // filter, when a slot's type is anything other than ProducaoLeite, or when any
                // livestock filter is set. The loop stops at the first slot that qualifies. The
                // filter arrays are indexed by i up to idCultura.Length, so they must be at least
                // that long.
                for (int i = 0; i < idCultura.Length; i++)
                {
                    if (idCultura[i] != null || filtroProducao[i] != String.Empty || filtroValorProducao[i] != String.Empty || filtroAreaPlantada[i] != String.Empty
                        || filtroAreaColhida[i] != String.Empty || filtroAreaPerdida[i] != String.Empty || tipoCultura[i] != Util.TipoCultura.ProducaoLeite
                        || filtroPecuariaIncrementoProducao != String.Empty || filtroPecuariaProducao != String.Empty
                        || filtroPecuariaTaxaLotacao != String.Empty 
                        || filtroIncrementoProducaoAgricola[i] != String.Empty || filtroIncrementoValorProducaoAgricola[i] != String.Empty
                        || filtroIncrementoAreaPlantada[i] != String.Empty || filtroIncrementoAreaColhida[i] != String.Empty
                        || filtroIncrementoAreaPerdida[i] != String.Empty)
                    {
                        teste_inner_join_producao = true;
                        break;
                    }
                }

                // Everything in this block relies on the dadoProducao and tempoProducao aliases.
                // It ends by limiting tempoProducao.ano to the production year range.
                if (teste_inner_join_producao)
                {
                    // These inner joins give one row per data record of the location and year, so
                    // one local row can appear many times before grouping. The Media and Soma
                    // conditions added to having aggregate across those repeated rows.
                    inner_join_local += @"
                        inner join dado_local dadoProducao on dadoProducao.idlocal = local.id
                        inner join tempo tempoProducao on tempoProducao.id = dadoProducao.idtempo
                    ";

                    // Looks up the same location's data record for the year before each production
                    // year. These are left joins, so a first year with no earlier record stays in
                    // the result, and its previous-year values are NULL.
                    left_outer_join_local +=
                        @" 
                        left outer join tempo tempoProducaoAnterior on tempoProducaoAnterior.ano = 
                            tempoProducao.ano-1
                        left outer join dado_local dadoProducaoAnterior on dadoProducaoAnterior.idlocal = local.id and 
                            dadoProducaoAnterior.idtempo = tempoProducaoAnterior.id
                    ";


                    // The number of crop slots is taken from idCultura alone. A slot means one
                    // independent alias pair (producao_agricultura{i}, cultura_agricola{i}), and
                    // the other per-slot arrays are read with these same indexes.
                    int todos_os_filtros = 0;

                    if (idCultura.Length > todos_os_filtros) todos_os_filtros = idCultura.Length;

                    // Every alias pair is joined to the same dadoProducao row, so slot 0 and slot
                    // 1 can each be held to a different culture and still meet in one joined row.
                    // With two slots the FROM clause holds producao_agricultura0,
                    // cultura_agricola0, producao_agricultura1 and cultura_agricola1.
                    for (int i = 0; i < todos_os_filtros; i++)
                    {
                        inner_join_local += String.Format(
                            @" inner join producao_agricultura producao_agricultura{0} on producao_agricultura{0}.id = dadoProducao.id 
                            inner join cultura_agricola cultura_agricola{0} on cultura_agricola{0}.id = producao_agricultura{0}.idcultura ",
                            i.ToString());
                    }

                    // This loop runs to tipoCultura.Length but also reads idCultura[i], so
                    // idCultura must be at least as long as tipoCultura.
                    for (int i = 0; i < tipoCultura.Length; i++)
                    {
                        // A specific culture id takes precedence over the type. The slot is fixed
                        // to that one culture, and its id is added to group_by so the having
                        // aggregates are computed per culture.
                        if (idCultura[i] != null)
                        {
                            if (where != String.Empty) where += " and ";
                            where += String.Format(" cultura_agricola{0}.id = '{1}' ", i.ToString(), idCultura[i].ToString());
                            group_by += String.Format(" ,cultura_agricola{0}.id ", i.ToString());
                        }
                        else if (tipoCultura[i] != Util.TipoCultura.ProducaoLeite)
                        {
                            // A type filter keeps only cultures of the given tipo. The literal
                            // text must match the stored values exactly, including the accent in
                            // 'Temporária'. Any other TipoCultura value adds no where condition,
                            // but the tipo column is still added to the grouping on the next line.
                            switch (tipoCultura[i])
                            {
                                case Util.TipoCultura.Temporaria:
                                    if (where != String.Empty) where += " and ";
                                    where += String.Format(" cultura_agricola{0}.tipo = 'Temporária'", i.ToString());
                                    break;
                                case Util.TipoCultura.Permanente:
                                    if (where != String.Empty) where += " and ";
                                    where += String.Format(" cultura_agricola{0}.tipo = 'Permanente'", i.ToString());
                                    break;
                            }
                            group_by += String.Format(" ,cultura_agricola{0}.tipo ", i.ToString());
                        }
                    }

                    //Valores do "Volume da Produção"
                    for (int i = 0; i < amostragemProducao.Length; i++)
                    {
                        // Production volume filter for slot i. The sampling mode decides where the
                        // comparison is placed, and the same three-way pattern repeats for every
                        // measure below.
                        if (filtroProducao[i] != String.Empty)
                        {
                            // Nenhum tests each joined row in where, so a unit qualifies if any
                            // single year and record passes. Media and Soma go into having and
                            // test the average or total over the whole group. For example, yearly
                            // productions of 10, 20 and 30 give avg 20 and sum 60 against a filter
                            // like "> 25".
                            switch (amostragemProducao[i])
                            {
                                case Util.Amostragem.Nenhum:
                                    if (where != String.Empty) where += " and ";
                                    where += String.Format(" producao_agricultura{1}.producao {0} ", filtroProducao[i], i.ToString());
                                    break;
                                case Util.Amostragem.Media:
                                    if (having != String.Empty) having += " and ";
                                    // The cast to numeric(38,2) makes avg use decimal arithmetic.
                                    // Without it, an integer column would average with integer
                                    // division, so 1 and 2 would average to 1 instead of 1.50.
                                    having += String.Format(" avg(cast(producao_agricultura{1}.producao as numeric(38,2))) {0} ", filtroProducao[i], i.ToString());
                                    break;
                                case Util.Amostragem.Soma:
                                    if (having != String.Empty) having += " and ";
                                    having += String.Format(" sum(cast(producao_agricultura{1}.producao as numeric(38,2))) {0} ", filtroProducao[i], i.ToString());
                                    break;
                            }
                        }
                    }

                    //Valores do "Incremento do Volume da Produção", do "Valor da Produção", da "Área Destinada a Colheita",
                    //da "Área Colhida" e da "Área Perdida" da Agricultura Temporária/Permanente
                    Util.Amostragem[][] amostragemIncremento = { amostragemIncrementoProducaoAgricola, amostragemIncrementoValorProducaoAgricola,
                        amostragemIncrementoAreaPlantada, amostragemIncrementoAreaColhida, amostragemIncrementoAreaPerdida };
                    // These three arrays run in parallel with amostragemIncremento: index n picks
                    // one measure (production, value, planted area, harvested area, lost area),
                    // and its sampling array, filter array and field template share that n.
                    String[][] filtroIncremento = { filtroIncrementoProducaoAgricola, filtroIncrementoValorProducaoAgricola,
                        filtroIncrementoAreaPlantada, filtroIncrementoAreaColhida, filtroIncrementoAreaPerdida };
                    // Each template takes a table alias through {0}. Lost area is planted minus
                    // harvested, so its template is a parenthesised expression rather than a
                    // single column.
                    String[] campoIncremento = { "{0}.producao", "{0}.valor_monetario", "{0}.area_destinada_colheita", "{0}.area_colhida",
                        "({0}.area_destinada_colheita - {0}.area_colhida)" };
                    // For each measure n and slot i that has a filter, the change from the
                    // previous year is built and tested with the same Nenhum/Media/Soma placement
                    // used for plain values.
                    for (int n = 0; n < campoIncremento.Length; n++)
                    {
                        for (int i = 0; i < amostragemIncremento[n].Length; i++)
                        {
                            if (filtroIncremento[n][i] != String.Empty)
                            {
                                // The previous-year production of slot i is matched on the same
                                // culture as the current slot. It is a left join, so a missing
                                // earlier year yields NULL, and the difference becomes NULL too,
                                // which fails a Nenhum comparison.
                                String producaoAnterior = String.Format(" left outer join producao_agricultura producaoAnterior{0} on producaoAnterior{0}.id = dadoProducaoAnterior.id and producaoAnterior{0}.idcultura = producao_agricultura{0}.idcultura ", i.ToString());
                                // Several measures can need the previous-year alias of the same
                                // slot i. The Contains check adds the join only once, because a
                                // repeated alias name would make the statement invalid.
                                if (!left_outer_join_local.Contains(producaoAnterior)) left_outer_join_local += producaoAnterior;
                                // For n = 0 and i = 1 this produces
                                // "(producao_agricultura1.producao - producaoAnterior1.producao)".
                                // For the lost-area measure it is the difference of the two
                                // parenthesised planted-minus-harvested expressions.
                                String incremento = String.Format("({0} - {1})", String.Format(campoIncremento[n], "producao_agricultura" + i), String.Format(campoIncremento[n], "producaoAnterior" + i));
                                switch (amostragemIncremento[n][i])
                                {
                                    case Util.Amostragem.Nenhum:
                                        if (where != String.Empty) where += " and ";
                                        where += String.Format(" {1} {0} ", filtroIncremento[n][i], incremento);
                                        break;
                                    case Util.Amostragem.Media:
                                        if (having != String.Empty) having += " and ";
                                        having += String.Format(" avg(cast({1} as numeric(38,2))) {0} ", filtroIncremento[n][i], incremento);
                                        break;
                                    case Util.Amostragem.Soma:
                                        if (having != String.Empty) having += " and ";
                                        having += String.Format(" sum(cast({1} as numeric(38,2))) {0} ", filtroIncremento[n][i], incremento);
                                        break;
                                }
                            }
                        }
                    }

                    //Valores do "Valor da Produção"
                    for (int i = 0; i < amostragemValorProducao.Length; i++)
                    {
                        // Monetary production value filter for slot i. It places the comparison in
                        // where or having the same way as the volume filter above.
                        if (filtroValorProducao[i] != String.Empty)
                        {
                            switch (amostragemValorProducao[i])
                            {
                                case Util.Amostragem.Nenhum:
                                    if (where != String.Empty) where += " and ";
                                    where += String.Format(" producao_agricultura{1}.valor_monetario {0} ", filtroValorProducao[i], i.ToString());
                                    break;
                                case Util.Amostragem.Media:
                                    if (having != String.Empty) having += " and ";
                                    having += String.Format(" avg(cast(producao_agricultura{1}.valor_monetario as numeric(38,2))) {0} ", filtroValorProducao[i], i.ToString());
                                    break;
                                case Util.Amostragem.Soma:
                                    if (having != String.Empty) having += " and ";
                                    having += String.Format(" sum(cast(producao_agricultura{1}.valor_monetario as numeric(38,2))) {0} ", filtroValorProducao[i], i.ToString());
                                    break;
                            }
                        }
                    }

                    //Valores da "Área Destinada a Colheita" e da "Área Colhida"
                    for (int i = 0; i < todos_os_filtros; i++)
                    {
                        // The planted and harvested area filters are not checked on the joined
                        // row. Instead, an exists subquery sums the areas of every municipality in
                        // the current grouping unit for the current production year, per culture.
                        // For example, with Estado grouping and filtroAreaPlantada "> 5000", a
                        // state year is kept if some culture in the slot adds up to more than 5000
                        // across the state's municipalities.
                        if (filtroAreaPlantada[i] != String.Empty || filtroAreaColhida[i] != String.Empty)
                        {
                            if (where != String.Empty) where += " and ";
                            where += String.Format(@" exists (
                                                select
                                                    sum(p{0}.area_destinada_colheita) 
                                                from producao_agricultura p{0} 
                                                    inner join dado_local d{0} on d{0}.id = p{0}.id
                                                    inner join tempo t{0} on t{0}.id = d{0}.idtempo
                                                    inner join local l{0} on l{0}.id = d{0}.idlocal
                                                    inner join cultura_agricola c{0} on c{0}.id = p{0}.idcultura
                                                where ", i.ToString());

                            // This switch ties the subquery's local alias l{i} to the outer row's
                            // unit at the grouping scale. Each appended fragment ends with "and"
                            // so the culture or year condition can follow directly.
                            switch (escalaAgrupamento)
                            {
                                case Util.EscalaLocal.Municipio: where += String.Format("   l{0}.geocodigo_municipio = local.geocodigo_municipio and ", i.ToString()); break;
                                case Util.EscalaLocal.Microrregiao: where += String.Format("   l{0}.geocodigo_microrregiao = local.geocodigo_microrregiao and ", i.ToString()); break;
                                case Util.EscalaLocal.Mesorregiao: where += String.Format("   l{0}.geocodigo_mesorregiao = local.geocodigo_mesorregiao and ", i.ToString()); break;
                                case Util.EscalaLocal.Estado: where += String.Format("   l{0}.geocodigo_estado = local.geocodigo_estado and", i.ToString()); break;
                                case Util.EscalaLocal.Regiao: where += String.Format("   l{0}.nome_regiao = local.nome_regiao and ", i.ToString()); break;
                            }

                            // Limits the summed rows to the slot's culture, or to its type when no
                            // culture is set. When neither applies, every culture is summed, but
                            // the group by on c{i}.id below still keeps one sum per culture.
                            if (idCultura[i] != null)
                            {
                                where += String.Format(" c{0}.id = '{1}' and ", i.ToString(), idCultura[i]);
                            }
                            else if (tipoCultura[i] != Util.TipoCultura.ProducaoLeite)
                            {
                                switch (tipoCultura[i])
                                {
                                    case Util.TipoCultura.Permanente: where += String.Format(" c{0}.tipo = 'Permanente' and ", i.ToString()); break;
                                    case Util.TipoCultura.Temporaria: where += String.Format(" c{0}.tipo = 'Temporária' and ", i.ToString()); break;
                                }
                            }

                            where += String.Format(
                            @" t{0}.id = tempoProducao.id 
                               group by 
                               "
                            , i.ToString());
                            // The subquery is grouped by unit, year and culture, so each group
                            // holds one culture's total for one unit and year, and its having
                            // tests that total.
                            switch (escalaAgrupamento)
                            {
                                case Util.EscalaLocal.Municipio: where += String.Format("   l{0}.geocodigo_municipio  ", i.ToString()); break;
                                case Util.EscalaLocal.Microrregiao: where += String.Format("   l{0}.geocodigo_microrregiao  ", i.ToString()); break;
                                case Util.EscalaLocal.Mesorregiao: where += String.Format("   l{0}.geocodigo_mesorregiao  ", i.ToString()); break;
                                case Util.EscalaLocal.Estado: where += String.Format("   l{0}.geocodigo_estado  ", i.ToString()); break;
                                case Util.EscalaLocal.Regiao: where += String.Format("   l{0}.nome_regiao  ", i.ToString()); break;
                            }

                            where += String.Format(@"   ,t{0}.ano      ,c{0}.id       ,c{0}.tipo  having 
                                ", i.ToString());
                            // The planted and harvested conditions go into the subquery's having.
                            // " and " is added only when both are set, since at least one of them
                            // is non-empty whenever this block runs.
                            if (filtroAreaPlantada[i] != String.Empty) where += String.Format("   sum(p{0}.area_destinada_colheita) {1} ", i.ToString(), filtroAreaPlantada[i]);
                            if (filtroAreaColhida[i] != String.Empty)
                            {
                                if (filtroAreaPlantada[i] != String.Empty) where += " and ";
                                where += String.Format("   sum(p{0}.area_colhida) {1}    ", i.ToString(), filtroAreaColhida[i]);
                            }
                            where += ") ";
                        }
                    }

                    //Valores da "Área Perdida da Produção"
                    for (int i = 0; i < amostragemAreaPerdida.Length; i++)
                    {
                        // Lost area for a row is planted minus harvested. For example, 120 ha
                        // planted and 90 ha harvested gives 30 ha to compare against the filter.
                        if (filtroAreaPerdida[i] != String.Empty)
                        {
                            switch (amostragemAreaPerdida[i])
                            {
                                case Util.Amostragem.Nenhum:
                                    if (where != String.Empty) where += " and ";
                                    where += String.Format(" producao_agricultura{1}.area_destinada_colheita - producao_agricultura{1}.area_colhida {0} ", filtroAreaPerdida[i], i.ToString());
                                    break;
                                case Util.Amostragem.Media:
                                    if (having != String.Empty) having += " and ";
                                    having += String.Format(" avg(cast(producao_agricultura{1}.area_destinada_colheita - producao_agricultura{1}.area_colhida as numeric(38,2))) {0} ", filtroAreaPerdida[i], i.ToString());
                                    break;
                                case Util.Amostragem.Soma:
                                    if (having != String.Empty) having += " and ";
                                    having += String.Format(" sum(cast(producao_agricultura{1}.area_destinada_colheita - producao_agricultura{1}.area_colhida as numeric(38,2))) {0} ", filtroAreaPerdida[i], i.ToString());
                                    break;
                            }
                        }
                    }

                    //Valores do "Volume da Produção" da Pecuária
                    if (filtroPecuariaProducao != String.Empty)
                    {
                        // The livestock table is joined on the same data record as the crop
                        // aliases. Because this is an inner join, only records that also have a
                        // livestock row remain.
                        inner_join_local += " inner join producao_pecuaria on producao_pecuaria.id = dadoProducao.id  ";
                        switch (amostragemPecuariaProducao)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" producao_pecuaria.producao {0} ", filtroPecuariaProducao);
                                break;
                            case Util.Amostragem.Media:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" avg(cast(producao_pecuaria.producao as numeric(38,2))) {0} ", filtroPecuariaProducao);
                                break;
                            case Util.Amostragem.Soma:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" sum(cast(producao_pecuaria.producao as numeric(38,2))) {0} ", filtroPecuariaProducao);
                                break;
                        }
                    }

                    //Valores do "Incremento na Produção da Pecuária"
                    if (filtroPecuariaIncrementoProducao != String.Empty)
                    {
                        // The incremental and stocking-rate filters need the same livestock join.
                        // The exact-text Contains check adds it only if the volume filter has not
                        // already added it, so the spacing of this string must match the one added
                        // above.
                        if (!inner_join_local.Contains(" inner join producao_pecuaria on producao_pecuaria.id = dadoProducao.id  "))
                        {
                            inner_join_local += " inner join producao_pecuaria on producao_pecuaria.id = dadoProducao.id  ";
                        }
                        // The previous-year livestock row comes from the dadoProducaoAnterior left
                        // join, so with no earlier year the difference is NULL.
                        left_outer_join_local += " left outer join producao_pecuaria pecuariaAnterior on pecuariaAnterior.id = dadoProducaoAnterior.id";
                        switch (amostragemPecuariaIncrementoProducao)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" (producao_pecuaria.producao - pecuariaAnterior.producao) {0} ", filtroPecuariaIncrementoProducao);
                                break;
                            case Util.Amostragem.Media:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" avg(cast(producao_pecuaria.producao - pecuariaAnterior.producao as numeric(38,2))) {0} ", filtroPecuariaIncrementoProducao);
                                break;
                            case Util.Amostragem.Soma:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" sum(cast(producao_pecuaria.producao - pecuariaAnterior.producao as numeric(38,2))) {0} ", filtroPecuariaIncrementoProducao);
                                break;
                        }
                    }

                    //Valores da "Taxa de Lotação" da Pecuária
                    if (filtroPecuariaTaxaLotacao != String.Empty)
                    {
                        if (!inner_join_local.Contains(" inner join producao_pecuaria on producao_pecuaria.id = dadoProducao.id  "))
                        {
                            inner_join_local += " inner join producao_pecuaria on producao_pecuaria.id = dadoProducao.id  ";
                        }
                        switch (amostragemPecuariaTaxaLotacao)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                // Stocking rate is livestock production divided by municipal area.
                                // With Nenhum and a grouping above municipality, the rate is
                                // averaged over the unit's municipalities for the current year
                                // inside an exists subquery. Only Nenhum and Media are handled for
                                // this measure; any other sampling value adds no condition.
                                switch (escalaAgrupamento)
                                {
                                    // At municipality scale the ratio for the joined row is tested
                                    // directly. For example, 300 head on 150 ha gives 2.00.
                                    case Util.EscalaLocal.Municipio: where += String.Format(" cast((producao_pecuaria.producao/local.area_municipio) as numeric(38,2)) {0} ", filtroPecuariaTaxaLotacao); break;
                                    // Averages the per-municipality ratios rather than dividing
                                    // summed totals. Ratios of 1.00 and 3.00 average to 2.00,
                                    // whatever the two areas are.
                                    case Util.EscalaLocal.Microrregiao: where += String.Format(
                                    @"exists (select 
                                                    cast(avg(ppecuaria.producao/l.area_municipio) as numeric(38,2))
                                                from producao_pecuaria ppecuaria
                                                inner join dado_local dpecuaria on dpecuaria.id = ppecuaria.id
                                                inner join local l on l.id = dpecuaria.idlocal
                                                inner join tempo t on t.id = dpecuaria.idtempo
                                                where 
                                                    t.id = tempoProducao.id
                                                and l.geocodigo_microrregiao = local.geocodigo_microrregiao 
                                                group by 
                                                  l.geocodigo_microrregiao
                                              having 
                                               cast(avg(ppecuaria.producao/l.area_municipio) as numeric(38,2)) {0})  ", filtroPecuariaTaxaLotacao); break;
                                    case Util.EscalaLocal.Mesorregiao: where += String.Format(
                                    @"exists (select 
                                                    cast(avg(ppecuaria.producao/l.area_municipio) as numeric(38,2))
                                                from producao_pecuaria ppecuaria
                                                inner join dado_local dpecuaria on dpecuaria.id = ppecuaria.id
                                                inner join local l on l.id = dpecuaria.idlocal
                                                inner join tempo t on t.id = dpecuaria.idtempo
                                                where 
                                                    t.id = tempoProducao.id
                                                and l.geocodigo_mesorregiao = local.geocodigo_mesorregiao 
                                                group by 
                                                  l.geocodigo_mesorregiao
                                              having 
                                               cast(avg(ppecuaria.producao/l.area_municipio) as numeric(38,2)) {0})  ", filtroPecuariaTaxaLotacao); break;
                                    // The state and region variants also group by t.ano, but the
                                    // where clause already fixes a single tempo row, so each group
                                    // still covers one year.
                                    case Util.EscalaLocal.Estado: where += String.Format(
                                    @"exists (select 
                                                    cast(avg(ppecuaria.producao/l.area_municipio) as numeric(38,2))
                                                from producao_pecuaria ppecuaria
                                                inner join dado_local dpecuaria on dpecuaria.id = ppecuaria.id
                                                inner join local l on l.id = dpecuaria.idlocal
                                                inner join tempo t on t.id = dpecuaria.idtempo
                                                where 
                                                    t.id = tempoProducao.id
                                                and l.geocodigo_estado = local.geocodigo_estado 
                                                group by 
                                                  l.geocodigo_estado
                                                 ,t.ano
                                              having 
                                               cast(avg(ppecuaria.producao/l.area_municipio) as numeric(38,2)) {0})  ", filtroPecuariaTaxaLotacao); break;
                                    case Util.EscalaLocal.Regiao: where += String.Format(
                                     @"exists (select 
                                                    cast(avg(ppecuaria.producao/l.area_municipio) as numeric(38,2))
                                                from producao_pecuaria ppecuaria
                                                inner join dado_local dpecuaria on dpecuaria.id = ppecuaria.id
                                                inner join local l on l.id = dpecuaria.idlocal
                                                inner join tempo t on t.id = dpecuaria.idtempo
                                                where 
                                                    t.id = tempoProducao.id
                                                and l.nome_regiao = local.nome_regiao 
                                                group by 
                                                  l.nome_regiao
                                                 ,t.ano
                                              having 
                                               cast(avg(ppecuaria.producao/l.area_municipio) as numeric(38,2)) {0})  ", filtroPecuariaTaxaLotacao); break;
                                }
                                break;
                            // Media averages the row-level ratio over all joined rows of the outer
                            // group, across every year in range, not just one year.
                            case Util.Amostragem.Media:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" avg(cast(producao_pecuaria.producao/local.area_municipio as numeric(38,2))) {0} ", filtroPecuariaTaxaLotacao);
                                break;
                        }
                    }

                    // The production year range is always added at the end of this block, so none
                    // of the conditions above can reach outside the requested years.
                    if (where != String.Empty) where += " and ";
                    where += " tempoProducao.ano between @tempoProducaoInicio and @tempoProducaoFim ";
                }

                #endregion

                #region Filtros dos inner join do Manejo

                // Any land-management filter, whether absolute or incremental, brings in the
                // management joins.
                if (filtroAreaDesmatada != String.Empty || filtroAreaAntropizada != String.Empty || filtroAreaFloresta != String.Empty || filtroAreaHidrografia != String.Empty || filtroIncrementoAreaDesmatada != String.Empty || filtroIncrementoAreaFloresta != String.Empty)
                {
                    teste_inner_join_manejo = true;
                }

                if (teste_inner_join_manejo)
                {
                    // These aliases are independent of the production aliases. When both blocks
                    // are active, their rows are combined for the same local row before grouping.
                    inner_join_local += @"
                        inner join dado_local dadoManejo on dadoManejo.idlocal = local.id
                        inner join tempo tempoManejo on tempoManejo.id = dadoManejo.idtempo
                        inner join manejo on manejo.id = dadoManejo.id
                    ";

                    // As with production, the previous-year management row is found by year minus
                    // one for the same location and left-joined, so the first year in the data has
                    // NULL previous values.
                    left_outer_join_local +=
                        @" 
                        left outer join tempo tempoManejoAnterior on tempoManejoAnterior.ano = 
                            tempoManejo.ano -1
                        left outer join dado_local dadoManejoAnterior on dadoManejoAnterior.idlocal = local.id and 
                            dadoManejoAnterior.idtempo = tempoManejoAnterior.id
                        left outer join manejo manejoAnterior on manejoAnterior.id = dadoManejoAnterior.id";

                    //Valores do "Incremento Área Desmatada"
                    if (filtroIncrementoAreaDesmatada != String.Empty)
                    {
                        // Change in deforested area from one year to the next. For example, 1200
                        // ha this year and 1000 ha the year before gives 200. Media and Soma
                        // aggregate these yearly differences over the group.
                        switch (amostragemIncrementoAreaDesmatada)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" manejo.area_desmatada-manejoAnterior.area_desmatada {0} ", filtroIncrementoAreaDesmatada);
                                break;
                            case Util.Amostragem.Media:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" avg(cast(manejo.area_desmatada-manejoAnterior.area_desmatada as numeric(38,2))) {0} ", filtroIncrementoAreaDesmatada);
                                break;
                            case Util.Amostragem.Soma:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" sum(cast(manejo.area_desmatada-manejoAnterior.area_desmatada as numeric(38,2))) {0} ", filtroIncrementoAreaDesmatada);
                                break;
                        }
                    }

                    //Valores do "Incremento Área de Floresta"
                    if (filtroIncrementoAreaFloresta != String.Empty)
                    {
                        switch (amostragemIncrementoAreaFloresta)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" manejo.area_floresta-manejoAnterior.area_floresta {0} ", filtroIncrementoAreaFloresta);
                                break;
                            case Util.Amostragem.Media:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" avg(cast(manejo.area_floresta-manejoAnterior.area_floresta as numeric(38,2))) {0} ", filtroIncrementoAreaFloresta);
                                break;
                            case Util.Amostragem.Soma:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" sum(cast(manejo.area_floresta-manejoAnterior.area_floresta as numeric(38,2))) {0} ", filtroIncrementoAreaFloresta);
                                break;
                        }
                    }

                    //Valores da "Área Desmatada", "Área Antropizada", "Área de Floresta" ou "Área de Hidrografia"
                    if (filtroAreaDesmatada != String.Empty || filtroAreaAntropizada != String.Empty || filtroAreaHidrografia != String.Empty || filtroAreaFloresta != String.Empty)
                    {
                        // All four absolute area filters share one exists subquery. It sums the
                        // management areas of every municipality in the grouping unit for the
                        // current management year, and each filter set becomes a condition in its
                        // having.
                        if (where != String.Empty) where += " and ";

                        where +=
                            @" exists (
                                                select
                                                    sum(m.area_desmatada) 
                                                from manejo m 
                                                    inner join dado_local d on d.id = m.id
                                                    inner join tempo t on t.id = d.idtempo
                                                    inner join local l on l.id = d.idlocal
                                                where 
                                                  ";

                        // Links the subquery's municipalities to the outer row's unit; the
                        // trailing "and" joins the year condition that follows.
                        switch (escalaAgrupamento)
                        {
                            case Util.EscalaLocal.Municipio: where += "   l.geocodigo_municipio = local.geocodigo_municipio and     "; break;
                            case Util.EscalaLocal.Microrregiao: where += "   l.geocodigo_microrregiao = local.geocodigo_microrregiao and     "; break;
                            case Util.EscalaLocal.Mesorregiao: where += "   l.geocodigo_mesorregiao = local.geocodigo_mesorregiao and     "; break;
                            case Util.EscalaLocal.Estado: where += "   l.geocodigo_estado = local.geocodigo_estado and     "; break;
                            case Util.EscalaLocal.Regiao: where += "   l.nome_regiao = local.nome_regiao and     "; break;
                        }

                        where +=
                            @"   t.id = tempoManejo.id 
                               group by 
                               ";
                        switch (escalaAgrupamento)
                        {
                            case Util.EscalaLocal.Municipio: where += "   l.geocodigo_municipio  "; break;
                            case Util.EscalaLocal.Microrregiao: where += "   l.geocodigo_microrregiao  "; break;
                            case Util.EscalaLocal.Mesorregiao: where += "   l.geocodigo_mesorregiao  "; break;
                            case Util.EscalaLocal.Estado: where += "   l.geocodigo_estado  "; break;
                            case Util.EscalaLocal.Regiao: where += "   l.nome_regiao  "; break;
                        }

                        where +=
                            @"   ,t.ano
                                  having 
                                    ";
                        // Builds the having list in a fixed order: deforested, anthropized,
                        // forest, hydrography. Each condition adds " and " only if one of the
                        // earlier conditions was added, so the list never starts with a separator.
                        if (filtroAreaDesmatada != String.Empty) where += "   sum(m.area_desmatada)   " + filtroAreaDesmatada;
                        if (filtroAreaAntropizada != String.Empty)
                        {
                            if (filtroAreaDesmatada != String.Empty) where += " and ";
                            where += "   sum(m.area_antropizada)   " + filtroAreaAntropizada;
                        }
                        if (filtroAreaFloresta != String.Empty)
                        {
                            if (filtroAreaDesmatada != String.Empty || filtroAreaAntropizada != String.Empty) where += " and ";
                            where += "   sum(m.area_floresta)   " + filtroAreaFloresta;
                        }
                        if (filtroAreaHidrografia != String.Empty)
                        {
                            if (filtroAreaDesmatada != String.Empty || filtroAreaAntropizada != String.Empty || filtroAreaFloresta != String.Empty) where += " and ";
                            where += "   sum(m.area_hidrografia)   " + filtroAreaHidrografia;
                        }
                        where += ") ";
                    }

                    // Limits the management rows to the requested year range.
                    if (where != String.Empty) where += " and ";
                    where += " tempoManejo.ano between @tempoManejoInicio and @tempoManejoFim ";
                }

                #endregion

                #region Filtros dos inner join de Clima

                // Any climate filter adds one exists subquery over the weather stations linked to
                // the local row. No outer joins are added, so climate filters never multiply the
                // outer rows.
                if (filtroClimaAlt != String.Empty || filtroClimaArm != String.Empty || filtroClimaDef != String.Empty || filtroClimaEtp != String.Empty || filtroClimaEtr != String.Empty || filtroClimaExc != String.Empty || filtroClimaPrec != String.Empty || filtroClimaTemp != String.Empty)
                {
                    teste_inner_join_clima = true;
                }

                if (teste_inner_join_clima)
                {
                    // The station subquery joins temperature, precipitation, potential
                    // evapotranspiration and water balance on the same station data id, so a
                    // station-month counts only if all four records exist. Months are selected
                    // through tempoClima.indice_mes, not through the year.
                    if (where != String.Empty) where += " and ";

                    where +=
                        @" exists(
                                          select 
                                              estacao.id 
                                        from estacao
                                    inner join dado_estacao on dado_estacao.idestacao = estacao.id 
                                    inner join tempo tempoClima on tempoClima.id = dado_estacao.idtempo
                                    inner join temperatura on temperatura.id = dado_estacao.id 
                                    inner join precipitacao on precipitacao.id = dado_estacao.id 
                                    inner join evapotranspiracao_potencial on evapotranspiracao_potencial.id = dado_estacao.id
                                    inner join balanco_hidrico on balanco_hidrico.id = dado_estacao.id 
                                    where 
                                          estacao.idlocal = local.id 
                                    and tempoClima.indice_mes between @tempoClimaInicio and @tempoClimaFim 
                                    ";

                    // Inside the station subquery, where always has text at this point, so Nenhum
                    // conditions always get " and " and apply to a single station-month. Media and
                    // Soma go into having_clima, which belongs to the subquery, not to the outer
                    // query.
                    if (filtroClimaAlt != String.Empty)
                    {
                        switch (amostragemClimaAlt)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" balanco_hidrico.alt {0} ", filtroClimaAlt);
                                break;
                            case Util.Amostragem.Media:
                                // having_clima aggregates over one station's months in the range,
                                // because the subquery groups by estacao.id. For example, monthly
                                // values of 2, 4 and 6 average to 4.00.
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" avg(cast(balanco_hidrico.alt as numeric(38,2))) {0} ", filtroClimaAlt);
                                break;
                            case Util.Amostragem.Soma:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" sum(cast(balanco_hidrico.alt as numeric(38,2))) {0} ", filtroClimaAlt);
                                break;
                        }
                    }

                    if (filtroClimaArm != String.Empty)
                    {
                        switch (amostragemClimaArm)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" balanco_hidrico.arm {0} ", filtroClimaArm);
                                break;
                            case Util.Amostragem.Media:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" avg(cast(balanco_hidrico.arm as numeric(38,2))) {0} ", filtroClimaArm);
                                break;
                            case Util.Amostragem.Soma:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" sum(cast(balanco_hidrico.arm as numeric(38,2))) {0} ", filtroClimaArm);
                                break;
                        }
                    }

                    if (filtroClimaEtr != String.Empty)
                    {
                        switch (amostragemClimaEtr)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" balanco_hidrico.etr {0} ", filtroClimaEtr);
                                break;
                            case Util.Amostragem.Media:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" avg(cast(balanco_hidrico.etr as numeric(38,2))) {0} ", filtroClimaEtr);
                                break;
                            case Util.Amostragem.Soma:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" sum(cast(balanco_hidrico.etr as numeric(38,2))) {0} ", filtroClimaEtr);
                                break;
                        }
                    }

                    if (filtroClimaDef != String.Empty)
                    {
                        switch (amostragemClimaDef)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" balanco_hidrico.def {0} ", filtroClimaDef);
                                break;
                            case Util.Amostragem.Media:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" avg(cast(balanco_hidrico.def as numeric(38,2))) {0} ", filtroClimaDef);
                                break;
                            case Util.Amostragem.Soma:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" sum(cast(balanco_hidrico.def as numeric(38,2))) {0} ", filtroClimaDef);
                                break;
                        }
                    }

                    if (filtroClimaExc != String.Empty)
                    {
                        switch (amostragemClimaExc)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" balanco_hidrico.exc {0} ", filtroClimaExc);
                                break;
                            case Util.Amostragem.Media:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" avg(cast(balanco_hidrico.exc as numeric(38,2))) {0} ", filtroClimaExc);
                                break;
                            case Util.Amostragem.Soma:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" sum(cast(balanco_hidrico.exc as numeric(38,2))) {0} ", filtroClimaExc);
                                break;
                        }
                    }

                    if (filtroClimaTemp != String.Empty)
                    {
                        switch (amostragemClimaTemp)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" temperatura.temp {0} ", filtroClimaTemp);
                                break;
                            case Util.Amostragem.Media:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" avg(cast(temperatura.temp as numeric(38,2))) {0} ", filtroClimaTemp);
                                break;
                            case Util.Amostragem.Soma:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" sum(cast(temperatura.temp as numeric(38,2))) {0} ", filtroClimaTemp);
                                break;
                        }
                    }

                    if (filtroClimaPrec != String.Empty)
                    {
                        switch (amostragemClimaPrec)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" precipitacao.prec {0} ", filtroClimaPrec);
                                break;
                            case Util.Amostragem.Media:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" avg(cast(precipitacao.prec as numeric(38,2))) {0} ", filtroClimaPrec);
                                break;
                            case Util.Amostragem.Soma:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" sum(cast(precipitacao.prec as numeric(38,2))) {0} ", filtroClimaPrec);
                                break;
                        }
                    }

                    if (filtroClimaEtp != String.Empty)
                    {
                        switch (amostragemClimaEtp)
                        {
                            case Util.Amostragem.Nenhum:
                                if (where != String.Empty) where += " and ";
                                where += String.Format(" evapotranspiracao_potencial.etp {0} ", filtroClimaEtp);
                                break;
                            case Util.Amostragem.Media:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" avg(cast(evapotranspiracao_potencial.etp as numeric(38,2))) {0} ", filtroClimaEtp);
                                break;
                            case Util.Amostragem.Soma:
                                if (having_clima != String.Empty) having_clima += " and ";
                                having_clima += String.Format(" sum(cast(evapotranspiracao_potencial.etp as numeric(38,2))) {0} ", filtroClimaEtp);
                                break;
                        }
                    }

                    // Closes the station subquery's where with the month range again and groups by
                    // station, so each station is judged separately; a location passes if any one
                    // of its stations qualifies.
                    if (where != String.Empty) where += " and ";
                    where +=
                        @" tempoClima.indice_mes between @tempoClimaInicio and @tempoClimaFim ";

                    where +=
                        @" group by estacao.id "
                        ;

                    // The having clause is added only when some climate filter uses Media or Soma.
                    // The closing parenthesis after it ends the exists.
                    if (having_clima != String.Empty) where += " having " + having_clima;

                    where += ")";
                }

                #endregion

                #region Filtros do inner join do IVS

                // Any social-vulnerability filter adds the IVS joins and a year range on
                // tempoIVS.ano.
                if (filtroIVSCapitalHumano != String.Empty || filtroIVSGeral != String.Empty || filtroIVSInfraestruturaUrbana != String.Empty || filtroIVSTrabalhoRenda != String.Empty)
                {
                    teste_inner_join_ivs = true;
                }

                if (teste_inner_join_ivs)
                {
                    inner_join_local += @"
                        inner join dado_local dadoIVS on dadoIVS.idlocal = local.id
                        inner join tempo tempoIVS on tempoIVS.id = dadoIVS.idtempo
                        inner join indice_vulnerabilidade_social on indice_vulnerabilidade_social.id = dadoIVS.id
                    ";

                    String subquery = String.Empty;

                    // At grouped scales, a Nenhum IVS filter is tested on the average over the
                    // unit's municipalities for the current IVS year, not on each municipality.
                    // All such filters share one exists subquery, and its text ends in "having "
                    // so the conditions can be added next.
                    if (escalaAgrupamento != Util.EscalaLocal.Municipio &&
                        ((filtroIVSGeral != String.Empty && amostragemIVSGeral == Util.Amostragem.Nenhum) ||
                        (filtroIVSCapitalHumano != String.Empty && amostragemIVSCapitalHumano == Util.Amostragem.Nenhum) ||
                        (filtroIVSTrabalhoRenda != String.Empty && amostragemIVSTrabalhoRenda == Util.Amostragem.Nenhum) ||
                        (filtroIVSInfraestruturaUrbana != String.Empty && amostragemIVSInfraestruturaUrbana == Util.Amostragem.Nenhum)))
                    {
                        // The separator goes at the front of subquery because the subquery is
                        // later added to where without its own empty check.
                        if (where != String.Empty) subquery = " and ";
                        switch(escalaAgrupamento)
                        {
                            case Util.EscalaLocal.Microrregiao:
                                subquery += String.Format(
                                    @"exists (select 
                                                   avg(ivs.capital_humano) 
                                                from indice_vulnerabilidade_social ivs
                                    inner join dado_local divs on divs.id = ivs.id
                                    inner join local l on l.id = divs.idlocal
                                    inner join tempo t on t.id = divs.idtempo
                                    where 
                                           t.id = tempoIVS.id
                                    and l.geocodigo_microrregiao = local.geocodigo_microrregiao
                                    group by 
                                         l.geocodigo_microrregiao
                                        ,t.ano
                                    having ");
                                break;
                            case Util.EscalaLocal.Mesorregiao:
                                subquery += String.Format(
                                    @"exists (select 
                                                   avg(ivs.capital_humano) 
                                                from indice_vulnerabilidade_social ivs
                                    inner join dado_local divs on divs.id = ivs.id
                                    inner join local l on l.id = divs.idlocal
                                    inner join tempo t on t.id = divs.idtempo
                                    where 
                                           t.id = tempoIVS.id
                                    and l.geocodigo_mesorregiao = local.geocodigo_mesorregiao
                                    group by 
                                         l.geocodigo_mesorregiao
                                        ,t.ano
                                    having ");
                                break;
                            case Util.EscalaLocal.Estado:
                                subquery += String.Format(
                                    @"exists (select 
                                                   avg(ivs.capital_humano) 
                                                from indice_vulnerabilidade_social ivs
                                    inner join dado_local divs on divs.id = ivs.id
                                    inner join local l on l.id = divs.idlocal
                                    inner join tempo t on t.id = divs.idtempo
                                    where 
                                           t.id = tempoIVS.id
                                    and l.geocodigo_estado = local.geocodigo_estado
                                    group by 
                                         l.geocodigo_estado
                                        ,t.ano
                                    having ");
                                break;
                            case Util.EscalaLocal.Regiao:
                                subquery += String.Format(
                                    @"exists (select                                                              
                                                   avg(ivs.capital_humano) 
                                                from indice_vulnerabilidade_social ivs
                                    inner join dado_local divs on divs.id = ivs.id
                                    inner join local l on l.id = divs.idlocal
                                    inner join tempo t on t.id = divs.idtempo
                                    where 
                                           t.id = tempoIVS.id
                                    and l.nome_regiao = local.nome_regiao
                                    group by 
                                         l.nome_regiao
                                        ,t.ano
                                    having ");
                                break;
                        }
                    }

                    if (filtroIVSCapitalHumano != String.Empty)
                    {
                        switch (amostragemIVSCapitalHumano)
                        {
                            case Util.Amostragem.Nenhum:
                                if (escalaAgrupamento != Util.EscalaLocal.Municipio)
                                {
                                    // The first condition follows "having " directly, and later
                                    // ones get " and ". The conditions are added in a fixed order:
                                    // capital humano, geral, infraestrutura urbana, trabalho e
                                    // renda. For example, Estado with geral "< 0.3" gives "having
                                    // cast(avg(ivs.geral) as numeric (38,2)) < 0.3".
                                    if (!subquery.EndsWith("having ")) subquery += " and ";
                                    subquery += String.Format(
                                        @"   cast(avg(ivs.capital_humano) as numeric (38,2)) {0}        ", filtroIVSCapitalHumano);
                                }
                                else
                                {
                                    // At municipality scale, the index value of the joined row is
                                    // compared directly in the outer where.
                                    if (where != String.Empty) where += " and ";
                                    where += String.Format(" indice_vulnerabilidade_social.capital_humano {0}", filtroIVSCapitalHumano);
                                }
                                break;
                            // Media averages the IVS values of the outer group's joined rows over
                            // all years in range. Only Nenhum and Media are handled for IVS
                            // measures.
                            case Util.Amostragem.Media:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" avg(cast(indice_vulnerabilidade_social.capital_humano as numeric(38,2))) {0} ", filtroIVSCapitalHumano);
                                break;
                        }
                    }
                    if (filtroIVSGeral != String.Empty)
                    {
                        switch (amostragemIVSGeral)
                        {
                            case Util.Amostragem.Nenhum:
                                if (escalaAgrupamento != Util.EscalaLocal.Municipio)
                                {
                                    if (!subquery.EndsWith("having ")) subquery += " and ";
                                    subquery += String.Format(
                                        @"   cast(avg(ivs.geral) as numeric (38,2)) {0}        ", filtroIVSGeral);
                                }
                                else
                                {
                                    if (where != String.Empty) where += " and ";
                                    where += String.Format(" indice_vulnerabilidade_social.geral {0}", filtroIVSGeral);
                                }
                                break;
                            case Util.Amostragem.Media:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" avg(cast(indice_vulnerabilidade_social.geral as numeric(38,2))) {0} ", filtroIVSGeral);
                                break;
                        }
                    }
                    if (filtroIVSInfraestruturaUrbana != String.Empty)
                    {
                        switch (amostragemIVSInfraestruturaUrbana)
                        {
                            case Util.Amostragem.Nenhum:
                                if (escalaAgrupamento != Util.EscalaLocal.Municipio)
                                {
                                    if (!subquery.EndsWith("having ")) subquery += " and ";
                                    subquery += String.Format(
                                        @"   cast(avg(ivs.infraestrutura_urbana) as numeric (38,2)) {0}        ", filtroIVSInfraestruturaUrbana);
                                }
                                else
                                {
                                    if (where != String.Empty) where += " and ";
                                    where += String.Format(" indice_vulnerabilidade_social.infraestrutura_urbana {0}", filtroIVSInfraestruturaUrbana);
                                }
                                break;
                            case Util.Amostragem.Media:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" avg(cast(indice_vulnerabilidade_social.infraestrutura_urbana as numeric(38,2))) {0} ", filtroIVSInfraestruturaUrbana);
                                break;
                        }
                    }
                    if (filtroIVSTrabalhoRenda != String.Empty)
                    {
                        switch (amostragemIVSTrabalhoRenda)
                        {
                            case Util.Amostragem.Nenhum:
                                if (escalaAgrupamento != Util.EscalaLocal.Municipio)
                                {
                                    if (!subquery.EndsWith("having ")) subquery += " and ";
                                        subquery += String.Format(
                                            @"   cast(avg(ivs.trabalho_renda) as numeric (38,2)) {0}        ", filtroIVSTrabalhoRenda);
                                }
                                else
                                {
                                    if (where != String.Empty) where += " and ";
                                    where += String.Format(" indice_vulnerabilidade_social.trabalho_renda {0}", filtroIVSTrabalhoRenda);
                                }
                                break;
                            case Util.Amostragem.Media:
                                if (having != String.Empty) having += " and ";
                                having += String.Format(" avg(cast(indice_vulnerabilidade_social.trabalho_renda as numeric(38,2))) {0} ", filtroIVSTrabalhoRenda);
                                break;
                        }
                    }

                    // subquery has text only when the grouped-scale exists was started. Closing
                    // its parenthesis here completes the exists once all conditions have been
                    // added.
                    if (subquery != String.Empty)
                    {
                        subquery += ")";
                        where += subquery;
                    }

                    if (where != String.Empty) where += " and ";
                    where += " tempoIVS.ano between @tempoIVSInicio and @tempoIVSFim ";
                }

                #endregion                

                #region Colocando os inner join e o where nas cláusulas
                // The keywords are added only when their pieces have text, so an empty section
                // leaves no bare "where", "having" or "group by" in the statement.
                if (where != String.Empty)
                {
                    where = String.Format(" where {0}", where);
                }
                if (having != String.Empty)
                {
                    having = String.Format(" having {0}", having);
                }
                if (group_by != String.Empty)
                {
                    group_by = String.Format(" group by {0}", group_by);
                }
                // The final statement is "select <columns> from local <inner joins> <previous-year
                // left joins> <where> <group by> <having> <order by>". The left joins have to come
                // after the inner joins, because they refer to tempoProducao and tempoManejo.
                sqlcommand.CommandText += String.Format("select {0} from local {1} {2} {3} {4} {5} {6}", select_local, inner_join_local, left_outer_join_local, where, group_by, having, order_by);
                #endregion

                #region Parameters

                // All eight range parameters are added on every call, including those for sections
                // whose conditions were never written into the text.
                sqlcommand.Parameters.Add("@tempoProducaoInicio", SqlDbType.Int).Value = tempoProducaoInicio;
                sqlcommand.Parameters.Add("@tempoProducaoFim", SqlDbType.Int).Value = tempoProducaoFim;
                sqlcommand.Parameters.Add("@tempoManejoInicio", SqlDbType.Int).Value = tempoManejoInicio;
                sqlcommand.Parameters.Add("@tempoManejoFim", SqlDbType.Int).Value = tempoManejoFim;
                sqlcommand.Parameters.Add("@tempoIVSInicio", SqlDbType.Int).Value = tempoIVSInicio;
                sqlcommand.Parameters.Add("@tempoIVSFim", SqlDbType.Int).Value = tempoIVSFim;
                sqlcommand.Parameters.Add("@tempoClimaInicio", SqlDbType.Int).Value = tempoClimaInicio;
                sqlcommand.Parameters.Add("@tempoClimaFim", SqlDbType.Int).Value = tempoClimaFim;

                #endregion

                // Fill runs the statement and loads the columns into retdt using their SQL names,
                // which the lines below then rename.
                sqlda.Fill(retdt);

                // Renames the columns to display headings. The Contains checks matter because the
                // set of selected columns changes with the grouping scale; at region scale only
                // nome_regiao and area_regiao exist.
                if (retdt.Columns.Contains("nome_municipio")) retdt.Columns["nome_municipio"].ColumnName = "Município";
                if (retdt.Columns.Contains("nome_microrregiao")) retdt.Columns["nome_microrregiao"].ColumnName = "Microrregião";
                if (retdt.Columns.Contains("nome_mesorregiao")) retdt.Columns["nome_mesorregiao"].ColumnName = "Mesorregião";
                if (retdt.Columns.Contains("nome_estado")) retdt.Columns["nome_estado"].ColumnName = "Estado";
                if (retdt.Columns.Contains("nome_regiao")) retdt.Columns["nome_regiao"].ColumnName = "Região";
                // The area headings include a line break, so they can show as two lines wherever
                // the table is displayed.
                if (retdt.Columns.Contains("area_municipio")) retdt.Columns["area_municipio"].ColumnName = "Área\nMunicípio (hectare)";
                if (retdt.Columns.Contains("area_microrregiao")) retdt.Columns["area_microrregiao"].ColumnName = "Área\nMicrorregião (hectare)";
                if (retdt.Columns.Contains("area_mesorregiao")) retdt.Columns["area_mesorregiao"].ColumnName = "Área\nMesorregião (hectare)";
                if (retdt.Columns.Contains("area_estado")) retdt.Columns["area_estado"].ColumnName = "Área\nEstado (hectare)";
                if (retdt.Columns.Contains("area_regiao")) retdt.Columns["area_regiao"].ColumnName = "Área\nRegião (hectare)";

                return retdt;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }

        /// <summary>
        /// Returns name rows for a list of units at one scale. The geocode scales join one
        /// condition per code with "or", and the Regiao scale matches names through parameters.
        /// Rows are always at municipality level, so one state code returns every municipality in
        /// that state.
        /// </summary>
        public DataTable selectLocal(Nullable<int>[] geocodigoLocal, String[] nomeLocal, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                retdt = new DataTable("Local");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;
                    // The select list is fixed at the municipality columns; escalaAgrupamento only
                    // changes which code column the where clause compares.
                    sqlcommand.CommandText +=
                        @"select
                                local.nome_municipio               
                                ,local.geocodigo_municipio         
                                ,local.nome_estado                 
                                ,local.nome_microrregiao           
                                ,local.nome_mesorregiao            
                                ,local.nome_regiao                 
                                ,local.nome_uf                   
                        from local                         
                        where                         ";
                switch (escalaAgrupamento)
                {
                    case Util.EscalaLocal.Municipio:
                        for (int i = 0; i < geocodigoLocal.Length; i++)
                        {
                            // For codes 1, 2 and 3 at state scale, the where clause becomes
                            // "geocodigo_estado = 1 or geocodigo_estado = 2 or geocodigo_estado =
                            // 3".
                            if (i > 0) sqlcommand.CommandText += " or ";
                            sqlcommand.CommandText += String.Format(" geocodigo_municipio = {0} ", geocodigoLocal[i]);
                        }
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        for (int i = 0; i < geocodigoLocal.Length; i++)
                        {
                            if (i > 0) sqlcommand.CommandText += " or ";
                            sqlcommand.CommandText += String.Format(" geocodigo_microrregiao = {0} ", geocodigoLocal[i]);
                        }
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        for (int i = 0; i < geocodigoLocal.Length; i++)
                        {
                            if (i > 0) sqlcommand.CommandText += " or ";
                            sqlcommand.CommandText += String.Format(" geocodigo_mesorregiao = {0} ", geocodigoLocal[i]);
                        }
                        break;
                    case Util.EscalaLocal.Estado:
                        for (int i = 0; i < geocodigoLocal.Length; i++)
                        {
                            if (i > 0) sqlcommand.CommandText += " or ";
                            sqlcommand.CommandText += String.Format(" geocodigo_estado = {0} ", geocodigoLocal[i]);
                        }
                        break;
                    case Util.EscalaLocal.Regiao:
                        // Region names are compared through numbered parameters @nomeLocal0,
                        // @nomeLocal1 and so on. Each null name is sent as DBNull.Value.
                        for (int i = 0; i < nomeLocal.Length; i++)
                        {
                            if (i > 0) sqlcommand.CommandText += " or ";
                            sqlcommand.CommandText += String.Format(" nome_regiao = @nomeLocal{0} ", i);
                            sqlcommand.Parameters.Add("@nomeLocal" + i, SqlDbType.NVarChar).Value = (object)nomeLocal[i] ?? DBNull.Value;
                        }
                        break;
                }
                // Grouping by every selected column turns local rows that repeat the same names
                // into a single output row.
                sqlcommand.CommandText +=
                    @" group by
                                 local.nome_municipio
                                ,local.geocodigo_municipio 
                                ,local.nome_microrregiao
                                ,local.nome_mesorregiao
                                ,local.nome_estado
                                ,local.nome_regiao
                                ,local.nome_uf
                      order by
                                  local.nome_municipio 
                                 ,local.nome_estado ";

                sqlda.Fill(retdt);

                // Renames the name columns to their display headings, in the same way as the other
                // overload.
                if (retdt.Columns.Contains("nome_municipio")) retdt.Columns["nome_municipio"].ColumnName = "Município";
                if (retdt.Columns.Contains("nome_microrregiao")) retdt.Columns["nome_microrregiao"].ColumnName = "Microrregião";
                if (retdt.Columns.Contains("nome_mesorregiao")) retdt.Columns["nome_mesorregiao"].ColumnName = "Mesorregião";
                if (retdt.Columns.Contains("nome_estado")) retdt.Columns["nome_estado"].ColumnName = "Estado";
                if (retdt.Columns.Contains("nome_regiao")) retdt.Columns["nome_regiao"].ColumnName = "Região";

                return retdt;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }

        /// <summary>
        /// Returns the display name of one unit. At the municipality, microregion and mesoregion
        /// scales the name is followed by " - " and the UF; at state scale it is the state name
        /// alone. ExecuteScalar reads only the first column of the first row.
        /// </summary>
        public String selectNomeLocal(Nullable<int> geocodigoLocal, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                sqlcommand = new SqlCommand();
                sqlcommand.Connection = _persistencia.SqlConnection;

                // Only the four geocode scales add a select here, and the second switch adds the
                // matching code condition.
                switch (escalaAgrupamento)
                {
                    case Util.EscalaLocal.Municipio:
                        sqlcommand.CommandText += @"select 
                                                       (local.nome_municipio + ' - ' + local.nome_uf) 
                                                   from local 
                                                where ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        sqlcommand.CommandText += @"select 
                                                       (local.nome_microrregiao + ' - ' + local.nome_uf) 
                                                   from local 
                                                where ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        sqlcommand.CommandText += @"select 
                                                       (local.nome_mesorregiao + ' - ' + local.nome_uf) 
                                                   from local 
                                                where ";
                        break;
                    case Util.EscalaLocal.Estado:
                        sqlcommand.CommandText += @"select 
                                                      local.nome_estado 
                                                from local 
                                            where ";
                        break;
                }
                // The code is formatted straight into the text, using the same scale choice as the
                // select switch above.
                switch (escalaAgrupamento)
                {
                    case Util.EscalaLocal.Municipio:
                        sqlcommand.CommandText += String.Format(" geocodigo_municipio = {0} ", geocodigoLocal);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        sqlcommand.CommandText += String.Format(" geocodigo_microrregiao = {0} ", geocodigoLocal);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        sqlcommand.CommandText += String.Format(" geocodigo_mesorregiao = {0} ", geocodigoLocal);
                        break;
                    case Util.EscalaLocal.Estado:
                        sqlcommand.CommandText += String.Format(" geocodigo_estado = {0} ", geocodigoLocal);
                        break;
                }
                // ExecuteScalar, unlike Fill, does not open the connection, so Persistencia's
                // connection must already be open when this method is called.
                Object result = sqlcommand.ExecuteScalar();

                // ExecuteScalar returns null when no row matches, and that case returns
                // String.Empty. A database NULL comes back as DBNull, whose ToString also gives an
                // empty string.
                if (result != null) return result.ToString();
                else return String.Empty;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
            }
        }

        /// <summary>
        /// Lists the code and name of every local row, sorted by name. No distinct is applied here,
        /// unlike the lists for the broader scales.
        /// </summary>
        public DataTable listaMunicipios()
        {
            try
            {
                retdt = new DataTable("Municípios");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;

                sqlcommand.CommandText =
                    @"   select 
                            local.geocodigo_municipio  
                           ,local.nome_municipio 
                     from local 
                     order by 
                           nome_municipio ";

                sqlda.Fill(retdt);

                return retdt;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }

        /// <summary>
        /// Every local row carries its microregion code, so distinct is needed to return each
        /// microregion only once. The mesoregion, state and region lists below do the same.
        /// </summary>
        public DataTable listaMicrorregioes()
        {
            try
            {
                retdt = new DataTable("Microrregiões");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;

                sqlcommand.CommandText =
                    @"   select distinct 
                           local.geocodigo_microrregiao  
                          ,local.nome_microrregiao 
                     from local 
                     order by 
                          nome_microrregiao ";

                sqlda.Fill(retdt);

                return retdt;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }

        /// <summary>
        /// Returns each mesoregion code and name once, sorted by name.
        /// </summary>
        public DataTable listaMesorregioes()
        {
            try
            {
                retdt = new DataTable("Mesorregiões");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;

                sqlcommand.CommandText =
                    @"   select distinct 
                           local.geocodigo_mesorregiao  
                          ,local.nome_mesorregiao 
                     from local 
                     order by 
                          nome_mesorregiao ";

                sqlda.Fill(retdt);

                return retdt;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }

        /// <summary>
        /// Returns each state code and name once, sorted by name.
        /// </summary>
        public DataTable listaEstados()
        {
            try
            {
                retdt = new DataTable("Estados");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;

                sqlcommand.CommandText =
                    @"   select distinct
                        local.geocodigo_estado 
                       ,local.nome_estado 
                  from local 
                  order by 
                    nome_estado ";

                sqlda.Fill(retdt);

                return retdt;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }

        /// <summary>
        /// Returns each region name once, sorted. Regions have no code column here, which is why
        /// the filter methods select regions by nome_regiao.
        /// </summary>
        public DataTable listaRegioes()
        {
            try
            {
                retdt = new DataTable("Regiões");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;

                sqlcommand.CommandText =
                    @"   select distinct
                         local.nome_regiao
                    from local 
                    order by 
                        nome_regiao ";

                sqlda.Fill(retdt);

                return retdt;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }
    }
}

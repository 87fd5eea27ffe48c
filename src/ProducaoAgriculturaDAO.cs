/*
 * Builds a single SQL query over dado_local, joined to agricultural production, crop, time and
 * location tables, runs it on the connection held by the stored Persistencia, and returns the
 * aggregated rows as a DataTable. Each call first picks the select and group columns for the
 * requested location scale. It then appends a location filter and a crop filter to the period
 * condition, binds the period parameters, fills the table and renames its columns to display
 * headers. The command, adapter and result table are instance fields that each call replaces, so
 * calls on one instance share them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Utilitarios;
using PERSISTENCIA;

namespace DAO
{
    /// <summary>
    /// Data access for agricultural production: one query method, with parameters that choose the
    /// location scale, period, places and crops.
    /// </summary>
    public class ProducaoAgriculturaDAO
    {
        /// <summary>
        /// Keeps what the constructor receives. Its SqlConnection is read each time a query is
        /// built, not at construction.
        /// </summary>
        Persistencia _persistencia;
        /// <summary>
        /// Result table for the current call. A new one is created at the start of each call.
        /// </summary>
        DataTable retdt;
        /// <summary>
        /// Created at the start of each call. The text and parameters are added to it while the
        /// query is built.
        /// </summary>
        private SqlCommand sqlcommand;
        /// <summary>
        /// Wraps sqlcommand as its select command, so Fill runs whatever text and parameters the
        /// command holds when Fill is called.
        /// </summary>
        private SqlDataAdapter sqlda;

        /// <summary>
        /// Only stores the persistence object. No connection is opened or checked here.
        /// </summary>
        public ProducaoAgriculturaDAO(ref Persistencia persistencia)
        {
            _persistencia = persistencia;
        }

        /// <summary>
        /// Returns one row per crop, crop type and year, plus the location columns of the chosen
        /// scale. Each row holds totals and year-over-year differences. When sumarizarPorLocal is
        /// true, the location columns are left out of both select and group by, so all matching
        /// places fold into one row per crop and year. Names filter the Regiao scale and
        /// geocodes the others, and culture ids take precedence over culture types as the count for
        /// the crop filter.
        /// </summary>
        public DataTable selectProducaoAgricultura(int[] arrGeocodigoLocal, string[] arrNomeLocal, Util.EscalaLocal escalaAgrupamento, int periodoInicio
                                                , int periodoFim, Guid?[] arrIdCultura, Util.TipoCultura[] arrTipoCultura, bool sumarizarPorLocal)
        {

            // The catch rethrows unchanged, and the finally disposes the per-call objects whether
            // the query succeeds or fails.
            try
            {
                // The name given here becomes the DataTable's TableName, so callers see it on the
                // returned table.
                retdt = new DataTable("Produção agrícola");
                sqlcommand = new SqlCommand();
                // The adapter is bound to the command now. Parameters added later still take
                // effect because they belong to the same command object.
                sqlda = new SqlDataAdapter(sqlcommand);
                // The fragments are filled in stages: select columns per scale, joins once, then
                // the period, location and crop conditions. They are joined together at the end.
                string selectFiltro = string.Empty;
                string joinFiltro = string.Empty;
                // The period is inclusive at both ends because SQL between is inclusive. For
                // example, 2005 to 2010 covers six years. Later filters each start with " and (",
                // so they rely on this condition already being there.
                string whereFiltro = " where tempoAtual.ano between @tempoInicio and @tempoFim ";
                string groupByFiltro = string.Empty;
                string orderByFiltro = string.Empty;
                // Conexão com o banco
                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                /**************************MONTANDO QUERY***********************************************/

                switch (escalaAgrupamento)
                {
                    // At the Municipio scale only sums are produced, no averages, so the plain
                    // variacao_* aliases are used instead of total_/media_.
                    case Util.EscalaLocal.Municipio:
                        // Every scale selects the year first, and the year is part of every group
                        // by.
                        selectFiltro = "   tempoAtual.ano  ";
                        // Any location column added to the select must also be added to the group
                        // by below. Otherwise SQL Server rejects the query, because the column is
                        // neither grouped nor aggregated.
                        if (!sumarizarPorLocal)
                        {
                            selectFiltro += " ,local.nome_municipio       ,local.nome_estado       ,local.geocodigo_municipio ";
                        }
                        // Each variation sums the per-row difference between the current and
                        // previous year. previous-year values come from a left outer join, so a
                        // place with no row for the prior year gives null, and sum skips it.
                        // Example: A produces 100 against 80, and B produces 50 with no prior row,
                        // so producao is 150 and variacao_producao is 20. Only this scale also
                        // returns area_perdida itself, computed as planted area minus harvested
                        // area.
                        selectFiltro += "   ,cultura_agricola.nome         ,cultura_agricola.tipo         ,sum(producao_agricultura.producao) as producao                                                                 ,sum(producao_agricultura.producao - producaoAnterior.producao) as variacao_producao                        ,sum(producao_agricultura.valor_monetario) as valor_monetario                                                     ,sum(producao_agricultura.valor_monetario - producaoAnterior.valor_monetario) as variacao_valor_monetario      ,sum(producao_agricultura.area_destinada_colheita) as area_destinada_colheita                                                       ,sum(producao_agricultura.area_destinada_colheita - producaoAnterior.area_destinada_colheita) as variacao_area_destinada_colheita         ,sum(producao_agricultura.area_colhida) as area_colhida                                                         ,sum(producao_agricultura.area_colhida - producaoAnterior.area_colhida) as variacao_area_colhida            ,sum(producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) as area_perdida         ,sum((producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) - (producaoAnterior.area_destinada_colheita - producaoAnterior.area_colhida)) as variacao_area_perdida      ";
                        if (!sumarizarPorLocal)
                        {
                            // Ends with a comma because the culture and year columns are appended
                            // after the switch.
                            groupByFiltro = " local.nome_municipio           ,local.nome_estado       ,local.geocodigo_municipio,   ";
                        }
                        break;
                    // The scale cases differ only in which location columns they select and group
                    // by. The aggregate list is the same from here on.
                    case Util.EscalaLocal.Microrregiao:
                        selectFiltro = "   tempoAtual.ano  ";
                        if (!sumarizarPorLocal)
                        {
                            selectFiltro += " ,local.nome_microrregiao       ,local.nome_estado       ,local.geocodigo_microrregiao ";
                        }
                        // avg takes the mean of the per-row differences within each group, and avg
                        // leaves out nulls. Example: differences of 20 and null give a media of
                        // 20, not 10, while the total is also 20. Unlike the Municipio case, no
                        // plain area_perdida column is selected here.
                        selectFiltro += "   ,cultura_agricola.nome                                                                             ,cultura_agricola.tipo     ,sum(producao_agricultura.producao) as producao                                                    ,sum(producao_agricultura.producao - producaoAnterior.producao) as total_variacao_producao       ,avg(producao_agricultura.producao - producaoAnterior.producao) as media_variacao_producao       ,sum(producao_agricultura.valor_monetario) as valor_monetario                                        ,sum(producao_agricultura.valor_monetario - producaoAnterior.valor_monetario) as total_variacao_valor_monetario     ,avg(producao_agricultura.valor_monetario - producaoAnterior.valor_monetario) as media_variacao_valor_monetario     ,sum(producao_agricultura.area_destinada_colheita) as area_destinada_colheita                                                          ,sum(producao_agricultura.area_destinada_colheita - producaoAnterior.area_destinada_colheita) as total_variacao_area_destinada_colheita        ,avg(producao_agricultura.area_destinada_colheita - producaoAnterior.area_destinada_colheita) as media_variacao_area_destinada_colheita        ,sum(producao_agricultura.area_colhida) as area_colhida                                                            ,sum(producao_agricultura.area_colhida - producaoAnterior.area_colhida) as total_variacao_area_colhida           ,avg(producao_agricultura.area_colhida - producaoAnterior.area_colhida) as media_variacao_area_colhida           ,sum((producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) - (producaoAnterior.area_destinada_colheita - producaoAnterior.area_colhida)) as total_variacao_area_perdida           ,avg((producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) - (producaoAnterior.area_destinada_colheita - producaoAnterior.area_colhida)) as media_variacao_area_perdida        ";
                        if (!sumarizarPorLocal)
                        {
                            // The trailing comma joins these columns to the common list added
                            // after the switch.
                            groupByFiltro = " local.nome_microrregiao           ,local.nome_estado       ,local.geocodigo_microrregiao,   ";
                        }
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectFiltro = "   tempoAtual.ano  ";
                        if (!sumarizarPorLocal)
                        {
                            // Mesorregiao name, state and geocode are selected together. They are
                            // mirrored in the group by below.
                            selectFiltro += " ,local.nome_mesorregiao        ,local.nome_estado       ,local.geocodigo_mesorregiao  ";
                        }
                        selectFiltro += "   ,cultura_agricola.nome                                                                             ,cultura_agricola.tipo     ,sum(producao_agricultura.producao) as producao                                                    ,sum(producao_agricultura.producao - producaoAnterior.producao) as total_variacao_producao       ,avg(producao_agricultura.producao - producaoAnterior.producao) as media_variacao_producao       ,sum(producao_agricultura.valor_monetario) as valor_monetario                                        ,sum(producao_agricultura.valor_monetario - producaoAnterior.valor_monetario) as total_variacao_valor_monetario     ,avg(producao_agricultura.valor_monetario - producaoAnterior.valor_monetario) as media_variacao_valor_monetario     ,sum(producao_agricultura.area_destinada_colheita) as area_destinada_colheita                                                          ,sum(producao_agricultura.area_destinada_colheita - producaoAnterior.area_destinada_colheita) as total_variacao_area_destinada_colheita        ,avg(producao_agricultura.area_destinada_colheita - producaoAnterior.area_destinada_colheita) as media_variacao_area_destinada_colheita        ,sum(producao_agricultura.area_colhida) as area_colhida                                                            ,sum(producao_agricultura.area_colhida - producaoAnterior.area_colhida) as total_variacao_area_colhida           ,avg(producao_agricultura.area_colhida - producaoAnterior.area_colhida) as media_variacao_area_colhida           ,sum((producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) - (producaoAnterior.area_destinada_colheita - producaoAnterior.area_colhida)) as total_variacao_area_perdida           ,avg((producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) - (producaoAnterior.area_destinada_colheita - producaoAnterior.area_colhida)) as media_variacao_area_perdida        ";
                        if (!sumarizarPorLocal)
                        {
                            // The trailing comma joins these columns to the common list added
                            // after the switch.
                            groupByFiltro = " local.nome_mesorregiao           ,local.nome_estado       ,local.geocodigo_mesorregiao,   ";
                        }
                        break;
                    case Util.EscalaLocal.Estado:
                        selectFiltro = "   tempoAtual.ano  ";
                        if (!sumarizarPorLocal)
                        {
                            // The state is its own level, so only its name and geocode are
                            // selected, with no parent state column.
                            selectFiltro += " ,local.nome_estado         ,local.geocodigo_estado   ";
                        }
                        selectFiltro += "   ,cultura_agricola.nome     ,cultura_agricola.tipo     ,sum(producao_agricultura.producao) as producao                                                    ,sum(producao_agricultura.producao - producaoAnterior.producao) as total_variacao_producao       ,avg(producao_agricultura.producao - producaoAnterior.producao) as media_variacao_producao       ,sum(producao_agricultura.valor_monetario) as valor_monetario                                        ,sum(producao_agricultura.valor_monetario - producaoAnterior.valor_monetario) as total_variacao_valor_monetario     ,avg(producao_agricultura.valor_monetario - producaoAnterior.valor_monetario) as media_variacao_valor_monetario     ,sum(producao_agricultura.area_destinada_colheita) as area_destinada_colheita                                                          ,sum(producao_agricultura.area_destinada_colheita - producaoAnterior.area_destinada_colheita) as total_variacao_area_destinada_colheita        ,avg(producao_agricultura.area_destinada_colheita - producaoAnterior.area_destinada_colheita) as media_variacao_area_destinada_colheita        ,sum(producao_agricultura.area_colhida) as area_colhida                                                            ,sum(producao_agricultura.area_colhida - producaoAnterior.area_colhida) as total_variacao_area_colhida           ,avg(producao_agricultura.area_colhida - producaoAnterior.area_colhida) as media_variacao_area_colhida           ,sum((producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) - (producaoAnterior.area_destinada_colheita - producaoAnterior.area_colhida)) as total_variacao_area_perdida           ,avg((producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) - (producaoAnterior.area_destinada_colheita - producaoAnterior.area_colhida)) as media_variacao_area_perdida        ";

                        if (!sumarizarPorLocal)
                        {
                            // Matches the two state columns selected above. The comma joins them
                            // to the common list.
                            groupByFiltro = " local.nome_estado           ,local.geocodigo_estado,   ";
                        }
                        break;
                    // Regiao is the only scale identified by name instead of geocode. The
                    // location filter below follows the same split.
                    case Util.EscalaLocal.Regiao:
                        selectFiltro = "   tempoAtual.ano  ";
                        if (!sumarizarPorLocal)
                        {
                            // Only the region name is selected. This scale has no geocode column.
                            selectFiltro += " ,local.nome_regiao    ";
                        }
                        selectFiltro += "   ,cultura_agricola.nome     ,cultura_agricola.tipo     ,sum(producao_agricultura.producao) as producao                                                    ,sum(producao_agricultura.producao - producaoAnterior.producao) as total_variacao_producao       ,avg(producao_agricultura.producao - producaoAnterior.producao) as media_variacao_producao       ,sum(producao_agricultura.valor_monetario) as valor_monetario                                        ,sum(producao_agricultura.valor_monetario - producaoAnterior.valor_monetario) as total_variacao_valor_monetario     ,avg(producao_agricultura.valor_monetario - producaoAnterior.valor_monetario) as media_variacao_valor_monetario     ,sum(producao_agricultura.area_destinada_colheita) as area_destinada_colheita                                                          ,sum(producao_agricultura.area_destinada_colheita - producaoAnterior.area_destinada_colheita) as total_variacao_area_destinada_colheita        ,avg(producao_agricultura.area_destinada_colheita - producaoAnterior.area_destinada_colheita) as media_variacao_area_destinada_colheita        ,sum(producao_agricultura.area_colhida) as area_colhida                                                            ,sum(producao_agricultura.area_colhida - producaoAnterior.area_colhida) as total_variacao_area_colhida           ,avg(producao_agricultura.area_colhida - producaoAnterior.area_colhida) as media_variacao_area_colhida           ,sum((producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) - (producaoAnterior.area_destinada_colheita - producaoAnterior.area_colhida)) as total_variacao_area_perdida           ,avg((producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) - (producaoAnterior.area_destinada_colheita - producaoAnterior.area_colhida)) as media_variacao_area_perdida        ";

                        if (!sumarizarPorLocal)
                        {
                            // Groups by the region name alone, matching the single column selected
                            // above.
                            groupByFiltro = " local.nome_regiao,  ";
                        }
                        break;
                }

                // adicionando as variáveis comuns do select, group by e order by
                groupByFiltro += "   cultura_agricola.nome         ,cultura_agricola.tipo         ,tempoAtual.ano              ";
                // Order by reuses the group list before " group by " is prefixed to it. Rows are
                // therefore sorted by location columns, then crop name, type and year. When places
                // are summarized, rows are sorted by crop, type and year only.
                orderByFiltro = " order by " + groupByFiltro;
                groupByFiltro = " group by " + groupByFiltro;

                /* o segredo de geracao de variacao anual --> left outer join dado_local dadoAnterior on dadoAnterior.idlocal = dado_local.idlocal
                                                        and dadoAnterior.idtempo = (select tempo.id from tempo where tempo.ano = tempoAtual.ano - 1)
                   seleciona o o dado do ano anterior, porém pode não existir, seleciona null =left outer
                   e com o select tempo.id from tempo where tempo.ano = tempoAtual.ano - 1 ele pega o ano anterior
                   em relação ao ano corrente independente dele ser subsequente no banco de dados (1995, 2005, 2010)
                */
                joinFiltro += " inner join producao_agricultura on producao_agricultura.id = dado_local.id             inner join cultura_agricola on cultura_agricola.id = producao_agricultura.idcultura    inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo                                      inner join local on local.id = dado_local.idlocal                                      left outer join dado_local dadoAnterior on dadoAnterior.idtempo =                             (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1)                       and dadoAnterior.idlocal = local.id                                                  left outer join producao_agricultura ProducaoAnterior on ProducaoAnterior.id = dadoAnterior.id     and producaoAnterior.idcultura = producao_agricultura.idcultura ";

                /**************************FILTRO POR LOCALIZAÇÃO***********************************************/
                int qntNomeGeoCod = 0;
                // The count comes from the array the scale reads below: names at Regiao,
                // geocodes at the other scales.
                if (escalaAgrupamento != Util.EscalaLocal.Regiao && arrGeocodigoLocal != null && arrGeocodigoLocal.Length > 0)
                {
                    // When the array for the scale is null or empty, the count stays zero. The
                    // loop below then adds nothing, and every location in the period is kept.
                    qntNomeGeoCod = arrGeocodigoLocal.Length;
                }
                else if (escalaAgrupamento == Util.EscalaLocal.Regiao && arrNomeLocal != null && arrNomeLocal.Length > 0)
                {
                    qntNomeGeoCod = arrNomeLocal.Length;
                }

                // Produces "and ( a or b or c )" after the period. The opening parenthesis comes
                // before the first term and the closing one after the last, so the location terms
                // form a single condition. Two geocodes give "and ( geocodigo_estado = 11 or
                // geocodigo_estado = 12 )".
                for (int i = 0; i < qntNomeGeoCod; i++)
                {
                    if (i > 0)
                    {
                        whereFiltro += " or ";
                    }
                    else
                    {
                        whereFiltro += " and (";
                    }

                    switch (escalaAgrupamento)
                    {
                        case Util.EscalaLocal.Regiao:
                            // Each name becomes its own parameter, @nomeRegiao0, @nomeRegiao1 and
                            // so on, so the indexes keep the names unique. A null entry is sent as
                            // an empty string and only matches a region with an empty name.
                            whereFiltro += string.Format(" nome_regiao = @nomeRegiao{0} ", i);
                            sqlcommand.Parameters.AddWithValue("@nomeRegiao" + i, arrNomeLocal[i] ?? string.Empty);
                            break;
                        case Util.EscalaLocal.Estado:
                            // The integer geocode is formatted straight into the query text, not
                            // bound as a parameter.
                            whereFiltro += string.Format(" geocodigo_estado = {0} ", arrGeocodigoLocal[i]);
                            break;
                        case Util.EscalaLocal.Mesorregiao:
                            whereFiltro += string.Format(" geocodigo_mesorregiao = {0} ", arrGeocodigoLocal[i]);
                            break;
                        case Util.EscalaLocal.Microrregiao:
                            whereFiltro += string.Format(" geocodigo_microrregiao = {0} ", arrGeocodigoLocal[i]);
                            break;
                        case Util.EscalaLocal.Municipio:
                            whereFiltro += string.Format(" geocodigo_municipio = {0} ", arrGeocodigoLocal[i]);
                            break;
                    }

                    // With a single location, the same iteration writes both " and (" and this
                    // closing parenthesis.
                    if (i == qntNomeGeoCod - 1)
                    {
                        whereFiltro += " )";
                    }
                }

                /**************************FILTRO POR CULTURA AGRICOLA***********************************************/
                int qntCulturas = 0;
                // The culture count comes from the id array when it is present, otherwise from the
                // type array. An index with an id filters on the id, otherwise on its type.
                if (arrIdCultura != null && arrIdCultura.Length > 0)
                    qntCulturas = arrIdCultura.Length;
                else if (arrTipoCultura != null && arrTipoCultura.Length > 0)
                    qntCulturas = arrTipoCultura.Length;

                // Records the text length before any crop condition. Any growth means at least one
                // crop term was written. That decides between " or " and " and (" for each term,
                // and whether the closing parenthesis is needed.
                int tamanhoSemCultura = whereFiltro.Length;
                // Example: ids [null, g] with types [Permanente] gives a count of 2 from the ids.
                // Index 0 has no id, so it uses the type and writes " and ( cultura_agricola.tipo
                // = 'Permanente'". Index 1 writes " or cultura_agricola.id = 'g'", and the ")" is
                // added after the loop.
                for (int i = 0; i < qntCulturas; i++)
                {
                    // A null id falls to the type at its index below, if there is one. The "and ("
                    // opener is written by the first condition, and the ")" closer after the loop.
                    if (arrIdCultura != null && arrIdCultura[i].HasValue)
                    {
                        if (whereFiltro.Length > tamanhoSemCultura)
                            whereFiltro += " or ";
                        else
                            whereFiltro += " and (";

                        // The Guid text is placed inside single quotes as a literal for SQL Server
                        // to compare with the id column.
                        whereFiltro += string.Format(" cultura_agricola.id = '{0}'", arrIdCultura[i].ToString());
                    }

                    // The enum is mapped to the text stored in cultura_agricola.tipo: Temporaria
                    // to 'Temporária', and Permanente to 'Permanente'.
                    else if (arrTipoCultura != null && i < arrTipoCultura.Length)
                    {
                        // Only the two cases below write a term. Any other enum value adds nothing
                        // for that index.
                        switch (arrTipoCultura[i])
                        {
                            case Util.TipoCultura.Temporaria:
                                if (whereFiltro.Length > tamanhoSemCultura)
                                    whereFiltro += " or ";
                                else
                                    whereFiltro += " and (";

                                // The literal must match the stored tipo text exactly, accent
                                // included.
                                whereFiltro += string.Format(" cultura_agricola.tipo = 'Temporária'", arrTipoCultura[i].ToString());
                                break;

                            case Util.TipoCultura.Permanente:
                                if (whereFiltro.Length > tamanhoSemCultura)
                                    whereFiltro += " or ";
                                else
                                    whereFiltro += " and (";

                                // Written the same way as the Temporaria case, with its own
                                // literal.
                                whereFiltro += string.Format(" cultura_agricola.tipo = 'Permanente'", arrTipoCultura[i].ToString());
                                break;
                        }
                    }
                }
                // Closes the crop group only when a term was written. If every id is null and
                // there is no type at that index, no parentheses are added.
                if (whereFiltro.Length > tamanhoSemCultura)
                    whereFiltro += " )";

                // The command is new for this call, so appending to its empty text leaves just
                // this statement: select, from dado_local, joins, where, group by, order by.
                sqlcommand.CommandText += string.Format(" select {0} from dado_local {1} {2} {3} {4}", selectFiltro, joinFiltro, whereFiltro, groupByFiltro, orderByFiltro);

                // The period is bound as typed Int parameters. Adding them after the text is fine,
                // because parameters are only used when Fill executes the command.
                sqlcommand.Parameters.Add("@tempoInicio", System.Data.SqlDbType.Int).Value = periodoInicio;
                sqlcommand.Parameters.Add("@tempoFim", System.Data.SqlDbType.Int).Value = periodoFim;

                // If the connection is closed, Fill opens it and closes it again after reading. If
                // it is already open, Fill leaves it open.
                sqlda.Fill(retdt);
                // Each rename is guarded because the columns present depend on the scale and on
                // sumarizarPorLocal.
                if (retdt.Columns.Contains("ano"))
                    retdt.Columns["ano"].ColumnName = "Ano";
                if (retdt.Columns.Contains("nome"))
                    retdt.Columns["nome"].ColumnName = "Cultura";
                if (retdt.Columns.Contains("tipo"))
                    retdt.Columns["tipo"].ColumnName = "Tipo";
                if (retdt.Columns.Contains("producao"))
                    retdt.Columns["producao"].ColumnName = "Produção (tonelada)";
                // The plain variacao_* columns exist only at the Municipio scale, and the total_*
                // columns only at the others. The two sets share headers without ever being in the
                // same table, which matters because renaming to a name already in use throws.
                if (retdt.Columns.Contains("variacao_producao"))
                    retdt.Columns["variacao_producao"].ColumnName = "Variação anual da produção\n(tonelada)";
                if (retdt.Columns.Contains("valor_monetario"))
                    retdt.Columns["valor_monetario"].ColumnName = "Valor da produção";
                // Same header as total_variacao_valor_monetario. The two never appear together.
                if (retdt.Columns.Contains("variacao_valor_monetario"))
                    retdt.Columns["variacao_valor_monetario"].ColumnName = "Variação anual do valor da produção";
                if (retdt.Columns.Contains("area_destinada_colheita"))
                    retdt.Columns["area_destinada_colheita"].ColumnName = "Área plantada\n(hectare)";
                if (retdt.Columns.Contains("variacao_area_destinada_colheita"))
                    retdt.Columns["variacao_area_destinada_colheita"].ColumnName = "Variação anual da área plantada\n(hectare)";
                if (retdt.Columns.Contains("area_colhida"))
                    retdt.Columns["area_colhida"].ColumnName = "Área colhida\n(hectare)";
                if (retdt.Columns.Contains("variacao_area_colhida"))
                    retdt.Columns["variacao_area_colhida"].ColumnName = "Variação anual da área colhida\n(hectare)";
                // Present only at the Municipio scale, where the plain area_perdida sum is
                // selected.
                if (retdt.Columns.Contains("area_perdida"))
                    retdt.Columns["area_perdida"].ColumnName = "Área perdida\n(hectare)";
                if (retdt.Columns.Contains("variacao_area_perdida"))
                    retdt.Columns["variacao_area_perdida"].ColumnName = "Variação anual da área perdida\n(hectare)";
                // The media columns exist only at the scales above Municipio. Their headers
                // describe the avg over the rows in each group.
                if (retdt.Columns.Contains("media_variacao_producao"))
                    retdt.Columns["media_variacao_producao"].ColumnName = "Variação anual da produção\nMédia por município (tonelada)";
                if (retdt.Columns.Contains("media_variacao_valor_monetario"))
                    retdt.Columns["media_variacao_valor_monetario"].ColumnName = "Variação anual do valor monetário\nMédia por município";
                if (retdt.Columns.Contains("media_variacao_area_destinada_colheita"))
                    retdt.Columns["media_variacao_area_destinada_colheita"].ColumnName = "Variação anual da área plantada\nMédia por município (hectare)";
                if (retdt.Columns.Contains("media_variacao_area_colhida"))
                    retdt.Columns["media_variacao_area_colhida"].ColumnName = "Variação anual da área colhida\nMédia por município (hectare)";
                if (retdt.Columns.Contains("media_variacao_area_perdida"))
                    retdt.Columns["media_variacao_area_perdida"].ColumnName = "Variação anual da área perdida\nMédia por município (hectare)";
                // Gets the same header as variacao_producao. This is safe because only one of the
                // two exists for a given scale.
                if (retdt.Columns.Contains("total_variacao_producao"))
                    retdt.Columns["total_variacao_producao"].ColumnName = "Variação anual da produção\n(tonelada)";
                if (retdt.Columns.Contains("total_variacao_valor_monetario"))
                    retdt.Columns["total_variacao_valor_monetario"].ColumnName = "Variação anual do valor da produção";
                if (retdt.Columns.Contains("total_variacao_area_destinada_colheita"))
                    retdt.Columns["total_variacao_area_destinada_colheita"].ColumnName = "Variação anual da área plantada\n(hectare)";
                if (retdt.Columns.Contains("total_variacao_area_colhida"))
                    retdt.Columns["total_variacao_area_colhida"].ColumnName = "Variação anual da área colhida\n(hectare)";
                if (retdt.Columns.Contains("total_variacao_area_perdida"))
                    retdt.Columns["total_variacao_area_perdida"].ColumnName = "Variação anual da área perdida\n(hectare)";
               
                // Only name columns are renamed. The geocodigo_* columns keep their database names
                // in the result.
                if (retdt.Columns.Contains("nome_municipio"))
                    retdt.Columns["nome_municipio"].ColumnName = "Município";
                if (retdt.Columns.Contains("nome_microrregiao"))
                    retdt.Columns["nome_microrregiao"].ColumnName = "Microrregião";
                if (retdt.Columns.Contains("nome_mesorregiao"))
                    retdt.Columns["nome_mesorregiao"].ColumnName = "Mesorregião";
                if (retdt.Columns.Contains("nome_estado"))
                    retdt.Columns["nome_estado"].ColumnName = "Estado";
                // Present only when grouping by Regiao without summarizing by place.
                if (retdt.Columns.Contains("nome_regiao"))
                    retdt.Columns["nome_regiao"].ColumnName = "Região";

                // The finally block below still runs after this value is taken and before the
                // caller receives it.
                return retdt;
            }
            catch (Exception)
            {
                // A bare throw rethrows the same exception with its original stack trace.
                throw;
            }
            finally
            {
                // The command and adapter are created at the start of each call, so each call
                // disposes its own.
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }
    }
}

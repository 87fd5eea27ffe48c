/*
 * Builds and runs one aggregated livestock-production query over dado_local, then returns the
 * result with display-ready column names. The grouping scale picks the place columns that are
 * selected and grouped, and `sumarizarPorLocal` removes them so rows collapse to one per year. The
 * place filter comes from `arrNomeLocal` at the region scale and from `arrGeocodigoLocal` at every
 * other scale. The command, adapter and table live in instance fields that each call recreates and
 * that the finally block disposes.
 */
using System;
using System.Linq;

namespace DAO
{
    public class ProducaoPecuariaDAO
    {
        /// <summary>
        /// Shared connection holder passed in by the caller; every query here runs on its
        /// `SqlConnection`.
        /// </summary>
        private PERSISTENCIA.Persistencia _persistencia;
        /// <summary>
        /// These three fields are rebuilt at the start of every call and disposed at its end. Two
        /// overlapping calls on one instance would overwrite each other's objects.
        /// </summary>
        private System.Data.DataTable retdt;
        private System.Data.SqlClient.SqlCommand sqlcommand;
        private System.Data.SqlClient.SqlDataAdapter sqlda;

        /// <summary>
        /// Only the reference is stored, so the caller keeps ownership of the persistence object
        /// and its connection.
        /// </summary>
        public ProducaoPecuariaDAO(ref PERSISTENCIA.Persistencia persistencia)
        {
            _persistencia = persistencia;
        }

        /// <summary>
        /// Result rows hold the year, the place columns when not summarized, and the aggregates.
        /// The year range is inclusive on both ends because the filter uses SQL `between`. When the
        /// array for the chosen scale is null or empty, no place filter is added and every place in
        /// the range is aggregated.
        /// </summary>
        public System.Data.DataTable selectProducaoPecuaria(int[] arrGeocodigoLocal, String[] arrNomeLocal, Utilitarios.Util.EscalaLocal escalaAgrupamento,
           int periodoInicio, int periodoFim, bool sumarizarPorLocal)
        {
            try
            {
                retdt = new System.Data.DataTable("Produção pecuária");                
                sqlcommand = new System.Data.SqlClient.SqlCommand();
                sqlda = new System.Data.SqlClient.SqlDataAdapter(sqlcommand);
                string select = string.Empty;
                string from = string.Empty;
                // Every later place condition is appended after this year filter with "and (". The
                // two year bounds are bound as parameters just before the query runs.
                string where = " where tempoAtual.ano between @tempoInicio and @tempoFim ";
                string group = string.Empty;
                string order = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                // Each case sets the select list and the leading part of the group list. The group
                // text ends with a comma so that " tempoAtual.ano " can be appended after the
                // switch.
                switch (escalaAgrupamento)
                {
                    // Aggregates per year and region. The rate is
                    // `sum(producao)/sum(area_municipio)`; for example, 150 over 100 gives 1.5.
                    // `taxa_lotacao_aumento` is 3.3 - 1.5 = 1.8. `poupa_terra` is 3.3*100/1.5 -
                    // 100 = 120. `nullif` turns a zero rate into NULL, so `poupa_terra` comes out
                    // NULL instead of dividing by zero.
                    case (Utilitarios.Util.EscalaLocal.Regiao):
                        select = "   tempoAtual.ano  ";

                        if (!sumarizarPorLocal)
                        {
                            // Region rows are identified by name only; this scale selects no
                            // geocode column.
                            select += 
                                " ,local.nome_regiao    ";
                        }

                        select +=
                            "   ,sum(producao_pecuaria.producao) as producao " +
                            "   ,sum(producao_pecuaria.producao - ProducaoAnterior.producao) as total_variacao_producao " +
                            "   ,avg(producao_pecuaria.producao - ProducaoAnterior.producao) as media_variacao_producao " +
                            "   ,(sum(producao_pecuaria.producao)/sum(local.area_municipio)) as taxa_lotacao_atual " +
                            "   ,sum(intensificacao_pastagem.intensificacao) as intensificacao " +
                            "   ,(3.3-(sum(producao_pecuaria.producao)/sum(local.area_municipio))) as taxa_lotacao_aumento " +
                            "   ,((3.3 * sum(local.area_municipio))/nullif(sum(producao_pecuaria.producao)/sum(local.area_municipio), 0))-sum(local.area_municipio) as poupa_terra ";

                        // The place columns added here must match the ones selected above, or SQL
                        // Server rejects the non-aggregated columns.
                        if (!sumarizarPorLocal)
                        {
                            group +=
                                " local.nome_regiao,  ";
                        }
                    
                        break;
                    // Same aggregates as the region case. The state geocode is selected and
                    // grouped next to the name, so two states with the same name stay apart.
                    case (Utilitarios.Util.EscalaLocal.Estado):
                        select = "   tempoAtual.ano  ";
                        if (!sumarizarPorLocal)
                        {
                            select +=
                                " ,local.nome_estado         ,local.geocodigo_estado   ";
                        }

                        select +=
                            "   ,sum(producao_pecuaria.producao) as producao " +
                            "   ,sum(producao_pecuaria.producao - ProducaoAnterior.producao) as total_variacao_producao " +
                            "   ,avg(producao_pecuaria.producao - ProducaoAnterior.producao) as media_variacao_producao " +
                            "   ,(sum(producao_pecuaria.producao)/sum(local.area_municipio)) as taxa_lotacao_atual " +
                            "   ,sum(intensificacao_pastagem.intensificacao) as intensificacao " +
                            "   ,(3.3-(sum(producao_pecuaria.producao)/sum(local.area_municipio))) as taxa_lotacao_aumento " +
                            "   ,((3.3 * sum(local.area_municipio))/nullif(sum(producao_pecuaria.producao)/sum(local.area_municipio), 0))-sum(local.area_municipio) as poupa_terra ";

                        if (!sumarizarPorLocal)
                        {
                            group +=
                                " local.nome_estado           ,local.geocodigo_estado,   ";
                        }

                        break;
                    // The state name is carried along with the mesoregion name and code so each
                    // row can be read without a lookup. It is also grouped, as every selected
                    // plain column must be.
                    case (Utilitarios.Util.EscalaLocal.Mesorregiao):
                        select = "   tempoAtual.ano  ";
                        if (!sumarizarPorLocal)
                        {
                            select +=
                                " ,local.nome_mesorregiao        ,local.nome_estado       ,local.geocodigo_mesorregiao  ";
                        }
                        select +=
                            "   ,sum(producao_pecuaria.producao) as producao " +
                            "   ,sum(producao_pecuaria.producao - ProducaoAnterior.producao) as total_variacao_producao " +
                            "   ,avg(producao_pecuaria.producao - ProducaoAnterior.producao) as media_variacao_producao " +
                            "   ,(sum(producao_pecuaria.producao)/sum(local.area_municipio)) as taxa_lotacao_atual " +
                            "   ,sum(intensificacao_pastagem.intensificacao) as intensificacao " +
                            "   ,(3.3-(sum(producao_pecuaria.producao)/sum(local.area_municipio))) as taxa_lotacao_aumento " +
                            "   ,((3.3 * sum(local.area_municipio))/nullif(sum(producao_pecuaria.producao)/sum(local.area_municipio), 0))-sum(local.area_municipio) as poupa_terra ";

                        if (!sumarizarPorLocal)
                        {
                            group +=
                                " local.nome_mesorregiao           ,local.nome_estado       ,local.geocodigo_mesorregiao,   ";
                        }
                        break;
                    // Same shape as the mesoregion case, with microregion name and code plus the
                    // state name.
                    case (Utilitarios.Util.EscalaLocal.Microrregiao):
                        select = "   tempoAtual.ano  ";
                        if (!sumarizarPorLocal)
                        {
                            select +=
                                " ,local.nome_microrregiao       ,local.nome_estado       ,local.geocodigo_microrregiao ";
                        }

                        select +=
                            "   ,sum(producao_pecuaria.producao) as producao " +
                            "   ,sum(producao_pecuaria.producao - ProducaoAnterior.producao) as total_variacao_producao " +
                            "   ,avg(producao_pecuaria.producao - ProducaoAnterior.producao) as media_variacao_producao " +
                            "   ,(sum(producao_pecuaria.producao)/sum(local.area_municipio)) as taxa_lotacao_atual " +
                            "   ,sum(intensificacao_pastagem.intensificacao) as intensificacao " +
                            "   ,(3.3-(sum(producao_pecuaria.producao)/sum(local.area_municipio))) as taxa_lotacao_aumento " +
                            "   ,((3.3 * sum(local.area_municipio))/nullif(sum(producao_pecuaria.producao)/sum(local.area_municipio), 0))-sum(local.area_municipio) as poupa_terra ";

                        if (!sumarizarPorLocal)
                        {
                            group +=
                                " local.nome_microrregiao           ,local.nome_estado       ,local.geocodigo_microrregiao,   ";
                        }
                        break;
                    // At this scale the year-over-year difference is returned as
                    // `variacao_producao`, and no per-place average of that difference is
                    // computed.
                    case (Utilitarios.Util.EscalaLocal.Municipio):
                        select = "   tempoAtual.ano  ";

                        if (!sumarizarPorLocal)
                        {
                            select +=
                                " ,local.nome_municipio       " +
                                " ,local.nome_estado       " +
                                " ,local.geocodigo_municipio ";

                        }

                        select +=
                            "   ,sum(producao_pecuaria.producao) as producao " +
                            "   ,sum(producao_pecuaria.producao - ProducaoAnterior.producao) as variacao_producao " +
                            "   ,(sum(producao_pecuaria.producao)/sum(local.area_municipio)) as taxa_lotacao_atual " +
                            "   ,sum(intensificacao_pastagem.intensificacao) as intensificacao " +
                            "   ,(3.3-(sum(producao_pecuaria.producao)/sum(local.area_municipio))) as taxa_lotacao_aumento " +
                            "   ,((3.3 * sum(local.area_municipio))/nullif(sum(producao_pecuaria.producao)/sum(local.area_municipio), 0))-sum(local.area_municipio) as poupa_terra ";

                        if (!sumarizarPorLocal)
                        {
                            group +=
                                " local.nome_municipio           " +
                                " ,local.nome_estado       " +
                                " ,local.geocodigo_municipio,   ";
                        }

                        break;
                }


                group += " tempoAtual.ano ";
                // With `sumarizarPorLocal` false at state scale, this yields "group by
                // local.nome_estado, local.geocodigo_estado, tempoAtual.ano" and an order by over
                // the same list. When summarized, only the year is left in both clauses.
                order = " order by " + group;
                group = " group by " + group;


                // Each dado_local row is joined to its production, year and place. Left joins then
                // find the same place's row for the previous year. A year with no earlier data
                // gets NULL differences, which `sum` and `avg` skip. Places without
                // intensification data still appear, with NULL intensification.
                from +=
                    " inner join producao_pecuaria on producao_pecuaria.id = dado_local.id " +
                    " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo  " +
                    "    inner join local on local.id = dado_local.idlocal   " +
                    "     " +  // serve pra associar o no de variação de producao menos um ano a esse no de variação do ano atual
                    "    left outer join dado_local dadoAnterior on dadoAnterior.idtempo =   " +
                    "       (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1)   " +
                    "       and dadoAnterior.idlocal = local.id    " +
                    "    " +
                    "    left outer join intensificacao_pastagem on intensificacao_pastagem.id = local.id " +
                    "    left outer join producao_pecuaria ProducaoAnterior on ProducaoAnterior.id = dadoAnterior.id " +
                    "     ";

                // The count comes from the array the scale reads: arrNomeLocal at the region
                // scale, arrGeocodigoLocal at the others.
                int comprimentoArrayLocal = 0;
                if (escalaAgrupamento != Utilitarios.Util.EscalaLocal.Regiao && arrGeocodigoLocal != null && arrGeocodigoLocal.Length > 0)
                {
                    comprimentoArrayLocal = arrGeocodigoLocal.Length;
                }
                else if (escalaAgrupamento == Utilitarios.Util.EscalaLocal.Regiao && arrNomeLocal != null && arrNomeLocal.Length > 0)
                {
                    comprimentoArrayLocal = arrNomeLocal.Length;
                }

                // All place conditions are joined with "or" inside one pair of parentheses, after
                // the period. The opening parenthesis is added on the first pass and the closing one
                // on the last.
                for (int i = 0; i < comprimentoArrayLocal; i++)
                {
                            if (i > 0)
                            {
                                where += " or ";
                            }
                            else
                            {
                                where += " and (";
                            }

                            switch (escalaAgrupamento)
                            {
                                case (Utilitarios.Util.EscalaLocal.Regiao):
                                    where +=
                                        string.Format(" nome_regiao = @nomeRegiao{0} ",
                                        i);
                                    // Region names are sent as numbered parameters (@nomeRegiao0,
                                    // @nomeRegiao1, ...). A null array entry is sent as an empty
                                    // string.
                                    sqlcommand.Parameters.Add("@nomeRegiao" + i, System.Data.SqlDbType.NVarChar).Value = arrNomeLocal[i] ?? string.Empty;
                                    break;
                                // Geocodes are ints, so formatting them into the text only ever
                                // inserts digits.
                                case (Utilitarios.Util.EscalaLocal.Estado):
                                    where +=
                                        string.Format(" geocodigo_estado = {0} ",
                                        arrGeocodigoLocal[i]);
                                    break;
                                case (Utilitarios.Util.EscalaLocal.Mesorregiao):
                                    where +=
                                        string.Format(" geocodigo_mesorregiao = {0} ",
                                        arrGeocodigoLocal[i]);
                                    break;
                                case (Utilitarios.Util.EscalaLocal.Microrregiao):
                                    where +=
                                        string.Format(" geocodigo_microrregiao = {0} ",
                                        arrGeocodigoLocal[i]);
                                    break;
                                case (Utilitarios.Util.EscalaLocal.Municipio):
                                    where +=
                                        string.Format(" geocodigo_municipio = {0} ",
                                        arrGeocodigoLocal[i]);
                                    break;
                            }
                            // With geocodes {11, 12} at state scale, the filter becomes "...
                            // between @tempoInicio and @tempoFim and ( geocodigo_estado = 11 or
                            // geocodigo_estado = 12 )". The parentheses keep the year filter
                            // applied to every "or" branch.
                            if (i == comprimentoArrayLocal - 1)
                                where += " )";
                }

                // The command is new, so appending to its empty `CommandText` sets the full
                // statement. The order by must follow the group by, as assembled here.
                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}",
                        select, from, where, group, order);
                // Named parameters can be added after the text is set; they are bound only when
                // the adapter executes.
                sqlcommand.Parameters.Add("@tempoInicio", System.Data.SqlDbType.Int).Value = periodoInicio;
                sqlcommand.Parameters.Add("@tempoFim", System.Data.SqlDbType.Int).Value = periodoFim;

                // `SqlDataAdapter.Fill` opens the connection if it is closed and closes it again
                // afterward. A connection that is already open is left open.
                sqlda.Fill(retdt);

                // Each rename runs only when the column exists, because the selected columns
                // differ by scale and summarization. Names containing "\n" give two-line headers.
                if (retdt.Columns.Contains("ano"))
                    retdt.Columns["ano"].ColumnName = "Ano";
                if (retdt.Columns.Contains("producao"))
                    retdt.Columns["producao"].ColumnName = "Produção (cabeças)";
                // This name and the one for `variacao_producao` both map to the same header. Each
                // query produces only one of the two columns, so the table never holds duplicate
                // names.
                if (retdt.Columns.Contains("total_variacao_producao"))
                    retdt.Columns["total_variacao_producao"].ColumnName = "Variação anual da produção\n(cabeças)";
                if (retdt.Columns.Contains("media_variacao_producao"))
                    retdt.Columns["media_variacao_producao"].ColumnName = "Variação anual da produção\nMédia por município (cabeças)";
                if (retdt.Columns.Contains("variacao_producao"))
                    retdt.Columns["variacao_producao"].ColumnName = "Variação anual da produção\n(cabeças)";
                if (retdt.Columns.Contains("taxa_lotacao_atual"))
                    retdt.Columns["taxa_lotacao_atual"].ColumnName = "Taxa de lotação\n(U.A/hectare)";
                if (retdt.Columns.Contains("taxa_lotacao_aumento"))
                    retdt.Columns["taxa_lotacao_aumento"].ColumnName = "Taxa de lotação - Potencial de aumento\n(3.3 U.A/hectare)";
                if (retdt.Columns.Contains("poupa_terra"))
                    retdt.Columns["poupa_terra"].ColumnName = "Poupa Terra (3.3 U.A/hectare)\n(hectare)";
                if (retdt.Columns.Contains("nome_municipio"))
                    retdt.Columns["nome_municipio"].ColumnName = "Município";
                if (retdt.Columns.Contains("nome_microrregiao"))
                    retdt.Columns["nome_microrregiao"].ColumnName = "Microrregião";
                if (retdt.Columns.Contains("nome_mesorregiao"))
                    retdt.Columns["nome_mesorregiao"].ColumnName = "Mesorregião";
                if (retdt.Columns.Contains("nome_estado"))
                    retdt.Columns["nome_estado"].ColumnName = "Estado";
                if (retdt.Columns.Contains("nome_regiao"))
                    retdt.Columns["nome_regiao"].ColumnName = "Região";
                if (retdt.Columns.Contains("intensificacao"))
                    retdt.Columns["intensificacao"].ColumnName = "Intensificação da pastagem\n(hectare)";

                return retdt;
            }
            catch (Exception)
            {
                // A bare `throw` rethrows the same exception with its stack trace intact.
                throw;
            }
            finally
            {
                // Runs on both success and failure, after the return value has been chosen.
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }




    }
}

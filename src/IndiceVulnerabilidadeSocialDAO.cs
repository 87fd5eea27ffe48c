/*
 * Builds and runs one SQL query that averages the social vulnerability index per year at a chosen
 * geographic scale, and returns the result as a DataTable with display column names. The index has
 * an overall value and three parts: work and income, human capital and urban infrastructure. The
 * single method assembles the select, from, where, group by and order by pieces as strings. It
 * fills a table through a SqlDataAdapter on the caller's connection, then renames the columns. The
 * scale sets which place columns are selected and grouped and which field the place filter
 * compares, while sumarizarPorLocal drops the place columns so each year collapses into one row.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Utilitarios;
using PERSISTENCIA;


namespace DAO
{
    /// <summary>
    /// Query object over the index data, reading through a Persistencia handed in by the caller.
    /// </summary>
    public class IndiceVulnerabilidadeSocialDAO
    {
        /// <summary>
        /// Source of the SqlConnection every query runs on; it is kept from the constructor and
        /// never opened, closed or disposed in this class.
        /// </summary>
        private Persistencia _persistencia;
        /// <summary>
        /// These three are set fresh at the start of each selectIndiceVulnerabilidadeSocial call
        /// and disposed in its finally block, so they hold only the current call's objects.
        /// </summary>
        private DataTable retdt;
        private SqlCommand sqlcommand;
        private SqlDataAdapter sqlda;

        /// <summary>
        /// Only stores the reference it is given; no database work happens here.
        /// </summary>
        public IndiceVulnerabilidadeSocialDAO(ref Persistencia persistencia)
        {
            this._persistencia = persistencia;
        }

        /// <summary>
        /// periodoInicio and periodoFim are inclusive year bounds, since SQL between includes both
        /// ends. arrGeocodigoLocal is read at every scale except region, and arrNomeLocal only at
        /// region. Rows come back ordered by the same columns they are grouped by.
        /// </summary>
        public DataTable selectIndiceVulnerabilidadeSocial(int[] arrGeocodigoLocal, string[] arrNomeLocal, Util.EscalaLocal escalaAgrupamento, int periodoInicio, int periodoFim, bool sumarizarPorLocal)
        {
            try
            {
                this.retdt = new DataTable("Índice de vulnerabilidade social");
                this.sqlcommand = new SqlCommand();
                // The adapter wraps this command as its select command, so the text and parameters
                // added to sqlcommand later are what Fill runs.
                this.sqlda = new SqlDataAdapter(this.sqlcommand);
                string select = string.Empty;
                string from = string.Empty;
                // The period test opens the where clause, so place conditions can always be
                // appended starting with "and".
                string where = " where tempoAtual.ano between @tempoInicio and @tempoFim ";
                string group_by = string.Empty;
                string order_by = string.Empty;

                sqlcommand.Connection = this._persistencia.SqlConnection;
                sqlcommand.Connection = this._persistencia.SqlConnection;

                switch (escalaAgrupamento)
                {
                    case Utilitarios.Util.EscalaLocal.Municipio:
                        // Each case's group_by list ends with a comma so tempoAtual.ano can be
                        // appended after the switch. The place columns added to select match that
                        // list, as SQL requires for plain columns next to avg.
                        select = @"   tempoAtual.ano  ";
                        if (!sumarizarPorLocal) select += @" ,local.nome_municipio      ,local.nome_estado         ,local.geocodigo_municipio ";
                        // Each avg runs over all joined rows that share a group. Above
                        // municipality scale, that means every place inside the unit for that
                        // year; when summarized, it means every matched row of the year.
                        select += @"   ,avg(indice_vulnerabilidade_social.geral) as geral
                                     ,avg(indice_vulnerabilidade_social.trabalho_renda) as trabalho_renda
                                     ,avg(indice_vulnerabilidade_social.capital_humano) as capital_humano
                                     ,avg(indice_vulnerabilidade_social.infraestrutura_urbana) as infraestrutura_urbana    ";
                       if (!sumarizarPorLocal) group_by = @" local.nome_municipio           ,local.nome_estado            ,local.geocodigo_municipio,   ";
                        break;
                    case Utilitarios.Util.EscalaLocal.Microrregiao:
                        select = @"   tempoAtual.ano  ";
                        if (!sumarizarPorLocal) select += @" ,local.nome_microrregiao       ,local.nome_estado        ,local.geocodigo_microrregiao ";
                        select += @"   ,avg(indice_vulnerabilidade_social.geral) as geral
                                     ,avg(indice_vulnerabilidade_social.trabalho_renda) as trabalho_renda
                                     ,avg(indice_vulnerabilidade_social.capital_humano) as capital_humano
                                     ,avg(indice_vulnerabilidade_social.infraestrutura_urbana) as infraestrutura_urbana  ";
                       if (!sumarizarPorLocal) group_by = @" local.nome_microrregiao    ,local.nome_estado         ,local.geocodigo_microrregiao,   ";
                        break;
                    case Utilitarios.Util.EscalaLocal.Mesorregiao:
                        select = @"   tempoAtual.ano  ";
                        if (!sumarizarPorLocal) select += @" ,local.nome_mesorregiao    ,local.nome_estado         ,local.geocodigo_mesorregiao  ";
                        select += @"   ,avg(indice_vulnerabilidade_social.geral) as geral
                                     ,avg(indice_vulnerabilidade_social.trabalho_renda) as trabalho_renda
                                     ,avg(indice_vulnerabilidade_social.capital_humano) as capital_humano
                                     ,avg(indice_vulnerabilidade_social.infraestrutura_urbana) as infraestrutura_urbana  ";
                        if (!sumarizarPorLocal) group_by = @" local.nome_mesorregiao     ,local.nome_estado         ,local.geocodigo_mesorregiao,   ";

                        break;
                    case Utilitarios.Util.EscalaLocal.Estado:
                        select = @"   tempoAtual.ano  ";
                        if (!sumarizarPorLocal) select += @" ,local.nome_estado         ,local.geocodigo_estado   ";
                        select += @"   ,avg(indice_vulnerabilidade_social.geral) as geral
                                     ,avg(indice_vulnerabilidade_social.trabalho_renda) as trabalho_renda
                                     ,avg(indice_vulnerabilidade_social.capital_humano) as capital_humano
                                     ,avg(indice_vulnerabilidade_social.infraestrutura_urbana) as infraestrutura_urbana  ";
                        if (!sumarizarPorLocal) group_by = @" local.nome_estado         ,local.geocodigo_estado,  ";
                        break;
                    case Utilitarios.Util.EscalaLocal.Regiao:
                        select = @"   tempoAtual.ano  ";
                        // Region scale has no geocode column, so the region name alone identifies
                        // each group.
                        if (!sumarizarPorLocal) select += @" ,local.nome_regiao    ";
                        select += @"   ,avg(indice_vulnerabilidade_social.geral) as geral
                                     ,avg(indice_vulnerabilidade_social.trabalho_renda) as trabalho_renda
                                     ,avg(indice_vulnerabilidade_social.capital_humano) as capital_humano
                                     ,avg(indice_vulnerabilidade_social.infraestrutura_urbana) as infraestrutura_urbana  ";
                        if (!sumarizarPorLocal) group_by = @" local.nome_regiao,  ";
                        break;
                }

                // Example: Estado without summarizing gives "group by local.nome_estado,
                // local.geocodigo_estado, tempoAtual.ano" and the same list after "order by". With
                // sumarizarPorLocal the list is just tempoAtual.ano, giving one row per year.
                group_by += " tempoAtual.ano ";
                // order_by must be built before group_by gets its prefix, because both reuse the
                // same bare column list.
                order_by = " order by " + group_by;
                group_by = " group by " + group_by;

                // dado_local links everything: its id matches the index row, idtempo the year and
                // idlocal the place. The alias tempoAtual is the name select, where and group by
                // refer to.
                from += @" inner join indice_vulnerabilidade_social on indice_vulnerabilidade_social.id = dado_local.id
                                 inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo
                              inner join local on local.id = dado_local.idlocal                             ";

                // MONTA O FILTRO DE ARRAY DE LOCAIS

                int tamanhoArrayLocal = 0;

                // The filter size comes from the array the scale reads: names at region scale,
                // geocodes at the others.
                if (escalaAgrupamento != Utilitarios.Util.EscalaLocal.Regiao && arrGeocodigoLocal != null && arrGeocodigoLocal.Length > 0)
                {
                    tamanhoArrayLocal = arrGeocodigoLocal.Length;
                }
                else if (escalaAgrupamento == Utilitarios.Util.EscalaLocal.Regiao && arrNomeLocal != null && arrNomeLocal.Length > 0)
                {
                    tamanhoArrayLocal = arrNomeLocal.Length;
                }

                // With no places given, only the period filters, so the query covers all places.
                // The conditions are joined with "or" inside one pair of parentheses, so a row is
                // kept when it matches any one of the chosen places. For two municipality geocodes
                // the clause reads "where tempoAtual.ano between @tempoInicio and @tempoFim and (
                // local.geocodigo_municipio = a or local.geocodigo_municipio = b )".
                for (int i = 0; i < tamanhoArrayLocal; i++)
                {
                    // The first condition opens the parenthesis after "and"; each later one is
                    // joined with "or".
                    if (i > 0)
                        where += " or ";
                    else
                        where += " and (";

                    // Every scale except region reads arrGeocodigoLocal[i], and region reads
                    // arrNomeLocal[i].
                    switch (escalaAgrupamento)
                    {
                        case Utilitarios.Util.EscalaLocal.Municipio:
                            where += string.Format(" local.geocodigo_municipio = {0} ", arrGeocodigoLocal[i]);
                            break;
                        case Utilitarios.Util.EscalaLocal.Microrregiao:
                            where += string.Format(" local.geocodigo_microrregiao = {0} ", arrGeocodigoLocal[i]);
                            break;
                        case Utilitarios.Util.EscalaLocal.Mesorregiao:
                            where += string.Format(" local.geocodigo_mesorregiao = {0} ", arrGeocodigoLocal[i]);
                            break;
                        case Utilitarios.Util.EscalaLocal.Estado:
                            where += string.Format(" local.geocodigo_estado = {0} ", arrGeocodigoLocal[i]);
                            break;
                        case Utilitarios.Util.EscalaLocal.Regiao:
                            where += string.Format(" local.nome_regiao = @nomeRegiao{0} ", i);
                            // Adds one parameter per name, such as @nomeRegiao0 and @nomeRegiao1,
                            // each matching the placeholder written just above. A null name is
                            // sent as an empty string.
                            this.sqlcommand.Parameters.Add("@nomeRegiao" + i, SqlDbType.VarChar).Value = arrNomeLocal[i] ?? string.Empty;
                            break;
                    }

                    // Closes the parenthesis after the last condition. With no places the loop
                    // never runs, so no parenthesis is opened.
                    if (i == tamanhoArrayLocal - 1)
                        where += " )";
                }

                // A new SqlCommand starts with empty text, so += leaves just this statement.
                this.sqlcommand.CommandText += string.Format(@" select {0} from dado_local {1} {2} {3} {4}", select, from, where, group_by, order_by);
                // SqlClient binds these by name, so adding them after the text is built still
                // matches @tempoInicio and @tempoFim in the where clause.
                this.sqlcommand.Parameters.Add("@tempoInicio", SqlDbType.Int).Value = periodoInicio;
                this.sqlcommand.Parameters.Add("@tempoFim", SqlDbType.Int).Value = periodoFim;

                // Fill creates one column per selected column, named by the SQL column or alias,
                // which are the names the renames below look for.
                this.sqlda.Fill(this.retdt);

                // Each rename is guarded because the columns present depend on scale and
                // sumarizarPorLocal. For example, region scale can only yield Ano, the four IVS
                // columns and Região.
                if (this.retdt.Columns.Contains("ano")) this.retdt.Columns["ano"].ColumnName = "Ano";
                if (this.retdt.Columns.Contains("geral")) this.retdt.Columns["geral"].ColumnName = "IVS - Geral";
                if (this.retdt.Columns.Contains("trabalho_renda")) this.retdt.Columns["trabalho_renda"].ColumnName = "IVS - Trabalho e renda";
                if (this.retdt.Columns.Contains("capital_humano")) this.retdt.Columns["capital_humano"].ColumnName = "IVS - Capital Humano";
                if (this.retdt.Columns.Contains("infraestrutura_urbana")) this.retdt.Columns["infraestrutura_urbana"].ColumnName = "IVS - Infraestrutura urbana";
                if (this.retdt.Columns.Contains("nome_municipio")) this.retdt.Columns["nome_municipio"].ColumnName = "Município";
                // The geocode headers contain a line break between their two words.
                if (this.retdt.Columns.Contains("geocodigo_municipio")) this.retdt.Columns["geocodigo_municipio"].ColumnName = "Geocódigo\nMunicípio";
                if (this.retdt.Columns.Contains("nome_microrregiao")) this.retdt.Columns["nome_microrregiao"].ColumnName = "Microrregião";
                if (this.retdt.Columns.Contains("geocodigo_microrregiao")) this.retdt.Columns["geocodigo_microrregiao"].ColumnName = "Geocódigo\nMicrorregião";
                if (this.retdt.Columns.Contains("nome_mesorregiao")) this.retdt.Columns["nome_mesorregiao"].ColumnName = "Mesorregião";
                if (this.retdt.Columns.Contains("geocodigo_mesorregiao")) this.retdt.Columns["geocodigo_mesorregiao"].ColumnName = "Geocódigo\nMesorregião";
                if (this.retdt.Columns.Contains("nome_estado")) this.retdt.Columns["nome_estado"].ColumnName = "Estado";
                if (this.retdt.Columns.Contains("geocodigo_estado")) this.retdt.Columns["geocodigo_estado"].ColumnName = "Geocódigo\nEstado";
                if (this.retdt.Columns.Contains("nome_regiao")) this.retdt.Columns["nome_regiao"].ColumnName = "Região";

                return this.retdt;
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, and the finally block still runs.
                throw;
            }
            finally
            {
                // Runs after both the return and the rethrow and disposes the three objects this
                // call created. The connection belongs to Persistencia and is left alone.
                this.sqlcommand.Dispose();
                this.sqlda.Dispose();
                this.retdt.Dispose();
            }
        }
    }
}

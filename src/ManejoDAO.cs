/*
 * Builds one grouped SQL query over the manejo area figures, runs it on the connection held by a
 * Persistencia, and returns the result as a DataTable for display. selectManejoGrid picks its
 * select list and grouping from the place scale, adds a year range and an optional place filter,
 * and joins each place-year row to the same place's row for the year before so that yearly changes
 * can be summed. After the adapter fills the table, the raw column names are swapped for
 * Portuguese headers with line breaks. The command, adapter and table live in fields that each
 * call sets up again.
 */
using System;
using System.Data.SqlClient;
using PERSISTENCIA;
using Utilitarios;
using System.Data;

namespace DAO
{
    /// <summary>
    /// Every call to selectManejoGrid builds a new command and adapter. The only state kept between
    /// calls is the Persistencia reference.
    /// </summary>
    public class ManejoDAO
    {
        /// <summary>
        /// The connection is read from this object on every call, not kept here, so each query uses
        /// whatever connection it holds at that time.
        /// </summary>
        private Persistencia _persistencia;
        /// <summary>
        /// These three are reassigned at the start of every selectManejoGrid call and disposed in
        /// its finally block, so they only ever hold the objects of the call in progress.
        /// </summary>
        private DataTable retdt;
        private SqlCommand sqlcommand;
        private SqlDataAdapter sqlda;

        /// <summary>
        /// Stores the Persistencia reference given by the caller. Nothing is opened or checked
        /// here, so a bad connection shows up only when the first query runs.
        /// </summary>
        public ManejoDAO(ref Persistencia persistencia)
        {
            _persistencia = persistencia;
        }

        /// <summary>
        /// Returns one row per year, or per place and year when sumarizarPorLocal is false, for
        /// periodoInicio through periodoFim inclusive. arrGeocodigoLocal limits the places for
        /// every scale except Regiao, which uses arrNomeLocal instead. A null or empty array means
        /// no place filter. If periodoInicio is greater than periodoFim, BETWEEN matches nothing
        /// and the table is empty.
        /// </summary>
        public DataTable selectManejoGrid(int[] arrGeocodigoLocal, string[] arrNomeLocal, Util.EscalaLocal escalaAgrupamento, int periodoInicio, int periodoFim, bool sumarizarPorLocal)
        {
            try
            {
                this.retdt = new DataTable("Manejo");
                this.sqlcommand = new SqlCommand();
                this.sqlda = new SqlDataAdapter(sqlcommand);

                // These parts are joined in this order by the Format call below. The WHERE part
                // always starts with the year range, and any place filter is added after it with "
                // and (".
                string campos = String.Empty
                    , tabelasJoin = String.Empty
                    , condicoesWhere = " where tempoAtual.ano between @tempoInicio and @tempoFim "
                    , sumarizarPor = String.Empty
                    , ordenarPor = String.Empty;
                // The command has no explicit Open call. SqlDataAdapter.Fill opens a closed
                // connection for the query and closes it again afterwards.
                this.sqlcommand.Connection = _persistencia.SqlConnection;

                this.sqlcommand.Connection = _persistencia.SqlConnection;

                // Each case sets the select list, and the place grouping when needed, for one
                // scale. Municipio selects plain sums under the names area_desmatada and so on.
                // The other four scales select total_ sums together with media_ averages, so the
                // renaming further down has to handle both sets of names.
                switch (escalaAgrupamento)
                {
                    case Util.EscalaLocal.Municipio:
                        campos = "   tempoAtual.ano "; // campos selecionados devem estar na sumarização OU ter uma funçao de agregacao 
                        // The place name and code columns are selected only when the rows are
                        // grouped by place. Under GROUP BY, every column that is not aggregated
                        // must be grouped.
                        if (!sumarizarPorLocal)
                        {
                            campos += " ,local.nome_municipio " +
                                                  "       ,local.nome_estado " +
                                                  "       ,local.geocodigo_municipio ";
                        }

                        // The variation columns subtract the previous year's manejo values. A
                        // place with no row for the year before gets NULL from the left join, and
                        // SUM skips NULL, so that place adds nothing to the yearly change.
                        campos += "   ,sum(manejo.area_desmatada) as area_desmatada " +
                                              "      ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as total_variacao_area_desmatada" +
                                              "       ,sum(manejo.area_floresta) as area_floresta" +
                                              "                                                   ,sum(manejo.area_floresta - manejoAnterior.area_floresta) as total_variacao_area_floresta" +
                                              "                                                   ,sum(manejo.area_antropizada) as area_antropizada" +
                                              "                                                   ,sum(manejo.area_hidrografia) as area_hidrografia";


                        // The grouping list ends with a comma because " tempoAtual.ano " is always
                        // appended after the switch. If the trailing comma is removed, the GROUP
                        // BY will be malformed.
                        if (!sumarizarPorLocal)
                        {
                            sumarizarPor = " local.nome_municipio " +
                                             "          ,local.nome_estado " +
                                             "       ,local.geocodigo_municipio,  " ;
                        }

                        break;
                    case Util.EscalaLocal.Microrregiao:
                        campos = "   tempoAtual.ano "; // campos selecionados devem estar na sumarização OU ter uma funçao de agregacao 
                        if (!sumarizarPorLocal)
                        {
                            campos += " ,local.nome_microrregiao " +
                                                  "       ,local.nome_estado " +
                                                  "       ,local.geocodigo_microrregiao ";
                        }

                        // AVG takes the mean over the joined place rows in each group, while SUM
                        // gives the group total. The sums and averages appear as separate columns.
                        campos += "   ,sum(manejo.area_desmatada) as total_area_desmatada" +
                                              "                               ,avg(manejo.area_desmatada) as media_area_desmatada" +
                                              "                               ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as total_variacao_area_desmatada" +
                                              "                               ,avg(manejo.area_desmatada - manejoAnterior.area_desmatada) as media_variacao_area_desmatada" +
                                              "                               ,sum(manejo.area_floresta) as total_area_floresta" +
                                              "                                                   ,avg(manejo.area_floresta) as media_area_floresta" +
                                              "                                                   ,sum(manejo.area_floresta - manejoAnterior.area_floresta) as total_variacao_area_floresta" +
                                              "                                                   ,avg(manejo.area_floresta - manejoAnterior.area_floresta) as media_variacao_area_floresta" +
                                              "                                                   ,sum(manejo.area_antropizada) as total_area_antropizada" +
                                              "                                                   ,sum(manejo.area_hidrografia) as total_area_hidrografia";
                        if (!sumarizarPorLocal)
                        {
                            sumarizarPor = " local.nome_microrregiao " +
                                             "          ,local.nome_estado " +
                                             "       ,local.geocodigo_microrregiao,  " ;

                        }

                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        campos = "   tempoAtual.ano "; // campos selecionados devem estar na sumarização OU ter uma funçao de agregacao 
                        if (!sumarizarPorLocal)
                        {
                            campos += " ,local.nome_mesorregiao " +
                                                  "       ,local.nome_estado " +
                                                  "       ,local.geocodigo_mesorregiao " ;
                        }

                        campos += "   ,sum(manejo.area_desmatada) as total_area_desmatada" +
                                              "                               ,avg(manejo.area_desmatada) as media_area_desmatada" +
                                              "                               ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as total_variacao_area_desmatada" +
                                              "                               ,avg(manejo.area_desmatada - manejoAnterior.area_desmatada) as media_variacao_area_desmatada" +
                                              "                               ,sum(manejo.area_floresta) as total_area_floresta" +
                                              "                                                   ,avg(manejo.area_floresta) as media_area_floresta" +
                                              "                                                   ,sum(manejo.area_floresta - manejoAnterior.area_floresta) as total_variacao_area_floresta" +
                                              "                                                   ,avg(manejo.area_floresta - manejoAnterior.area_floresta) as media_variacao_area_floresta" +
                                              "                                                   ,sum(manejo.area_antropizada) as total_area_antropizada" +
                                              "                                                   ,sum(manejo.area_hidrografia) as total_area_hidrografia";
                        if (!sumarizarPorLocal)
                        {
                            sumarizarPor = " local.nome_mesorregiao " +
                                             "          ,local.nome_estado " +
                                             "       ,local.geocodigo_mesorregiao,  " ;
                        }


                        break;
                    case Util.EscalaLocal.Estado:
                        campos = "   tempoAtual.ano "; // campos selecionados devem estar na sumarização OU ter uma funçao de agregacao 
                        if (!sumarizarPorLocal)
                        {
                            campos += " ,local.nome_estado " +
                                                  "   ,local.geocodigo_estado ";
                        }

                        campos += "   ,sum(manejo.area_desmatada) as total_area_desmatada" +
                                              "                               ,avg(manejo.area_desmatada) as media_area_desmatada" +
                                              "                               ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as total_variacao_area_desmatada" +
                                              "                               ,avg(manejo.area_desmatada - manejoAnterior.area_desmatada) as media_variacao_area_desmatada" +
                                              "                               ,sum(manejo.area_floresta) as total_area_floresta" +
                                              "                                                   ,avg(manejo.area_floresta) as media_area_floresta" +
                                              "                                                   ,sum(manejo.area_floresta - manejoAnterior.area_floresta) as total_variacao_area_floresta" +
                                              "                                                   ,avg(manejo.area_floresta - manejoAnterior.area_floresta) as media_variacao_area_floresta" +
                                              "                                                   ,sum(manejo.area_antropizada) as total_area_antropizada" +
                                              "                                                   ,sum(manejo.area_hidrografia) as total_area_hidrografia";
                        // The state grouping has the same layout as the others: name, then code,
                        // then a trailing comma so that the year can follow.
                        if (!sumarizarPorLocal)
                        {
                            sumarizarPor = " local.nome_estado " +
                                             "       ,local.geocodigo_estado, " ;
                        }
                        break;
                    // The region scale has no code column. The region is selected and grouped by
                    // nome_regiao only, which is why its filter below compares names.
                    case Util.EscalaLocal.Regiao:
                        campos = "   tempoAtual.ano "; // campos selecionados devem estar na sumarização OU ter uma funçao de agregacao 
                        if (!sumarizarPorLocal)
                        {
                            campos += " ,local.nome_regiao ";
                        }

                        campos += "   ,sum(manejo.area_desmatada) as total_area_desmatada" +
                                              "                               ,avg(manejo.area_desmatada) as media_area_desmatada" +
                                              "                               ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as total_variacao_area_desmatada" +
                                              "                               ,avg(manejo.area_desmatada - manejoAnterior.area_desmatada) as media_variacao_area_desmatada" +
                                              "                               ,sum(manejo.area_floresta) as total_area_floresta" +
                                              "                                                   ,avg(manejo.area_floresta) as media_area_floresta" +
                                              "                                                   ,sum(manejo.area_floresta - manejoAnterior.area_floresta) as total_variacao_area_floresta" +
                                              "                                                   ,avg(manejo.area_floresta - manejoAnterior.area_floresta) as media_variacao_area_floresta" +
                                              "                                                   ,sum(manejo.area_antropizada) as total_area_antropizada" +
                                              "                                                   ,sum(manejo.area_hidrografia) as total_area_hidrografia";
                        if (!sumarizarPorLocal)
                        {
                            sumarizarPor = " local.nome_regiao, " ;
                        }

                        break;
                }

                // The year is always the last grouping key. When sumarizarPorLocal is true,
                // sumarizarPor was empty before this line, so the result has one row per year.
                // Example: for Estado with grouping by place, the key becomes " local.nome_estado
                // ,local.geocodigo_estado,  tempoAtual.ano ".
                sumarizarPor += " tempoAtual.ano ";
                // The ORDER BY copies the grouping list before the group by prefix is added, so
                // rows come sorted by place and then year, in the same key order as the groups.
                ordenarPor = " order by " + sumarizarPor;
                sumarizarPor = " group by " + sumarizarPor;


                // dado_local is the driving table. manejo and the previous-year dado_local row
                // share their id with a dado_local row. dadoAnterior is the row for the same place
                // whose tempo has year tempoAtual.ano - 1, found through a subquery on tempo. Both
                // links to the year before are left outer joins, so the first year of the range
                // keeps its rows and only its variation terms are NULL.
                tabelasJoin += " inner join manejo on manejo.id = dado_local.id " +
                                                "inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                             "inner join local on local.id = dado_local.idlocal " +
                                             "left outer join dado_local dadoAnterior on dadoAnterior.idtempo = " +
                                             "   (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1) " +
                                              "  and dadoAnterior.idlocal = local.id " +
                                                 "left outer join manejo manejoAnterior on manejoAnterior.id = dadoAnterior.id ";


                // The count comes from the array the scale reads. Regiao is the only scale that
                // filters by name and reads arrNomeLocal at each index. The other scales read
                // arrGeocodigoLocal.
                Int32 tamanhoArray = 0;
                if ((escalaAgrupamento != Util.EscalaLocal.Regiao) && (arrGeocodigoLocal != null) && (arrGeocodigoLocal.Length > 0))
                {
                    tamanhoArray = arrGeocodigoLocal.Length;
                }
                else if ((escalaAgrupamento == Util.EscalaLocal.Regiao) && (arrNomeLocal != null) && (arrNomeLocal.Length > 0))
                {
                    tamanhoArray = arrNomeLocal.Length;
                }

                // Example: scale Estado, arrGeocodigoLocal {15, 51}. Index 0 adds " and (
                // local.geocodigo_estado = 15 ", and index 1 adds " or  local.geocodigo_estado =
                // 51  )". With a single element, index 0 both opens and closes the parentheses.
                for (Int32 indice = 0; indice < tamanhoArray; indice++)
                {
                    // The place tests are joined with OR inside one pair of parentheses, after the
                    // period, so that the OR can't escape the period.
                    if (indice > 0)
                    {
                        condicoesWhere += " or ";
                    }
                    else
                    {
                        condicoesWhere += " and (";
                    }
                    switch (escalaAgrupamento)
                    {
                        // Region names are sent as the parameters @nomeRegiao0, @nomeRegiao1 and
                        // so on, one per index. A null entry is sent as an empty string, so it
                        // matches no region and the parameter always has a value.
                        case Util.EscalaLocal.Regiao:
                            condicoesWhere += String.Format(" local.nome_regiao = @nomeRegiao{0} ", indice);
                            this.sqlcommand.Parameters.AddWithValue("@nomeRegiao" + indice, arrNomeLocal[indice] ?? String.Empty);
                            break;
                        // Codes are ints and are written straight into the SQL text, so no
                        // parameter is added for them.
                        case Util.EscalaLocal.Estado:
                            condicoesWhere += String.Format(" local.geocodigo_estado = {0} ", arrGeocodigoLocal[indice]);
                            break;
                        case Util.EscalaLocal.Mesorregiao:
                            condicoesWhere += String.Format(" local.geocodigo_mesorregiao = {0} ", arrGeocodigoLocal[indice]);
                            break;
                        case Util.EscalaLocal.Microrregiao:
                            condicoesWhere += String.Format(" local.geocodigo_microrregiao = {0} ", arrGeocodigoLocal[indice]);
                            break;
                        case Util.EscalaLocal.Municipio:
                            condicoesWhere += String.Format(" local.geocodigo_municipio = {0} ", arrGeocodigoLocal[indice]);
                            break;
                    }
                    // The closing parenthesis is added only on the last index, which matches the "
                    // and (" opened at index 0.
                    if (indice == tamanhoArray - 1)
                    {
                        condicoesWhere += " )";
                    }
                }
                

                // The command is new in this call, so after += its text holds only this SELECT.
                // The parts go in this order: select list, joins, where, group by, order by.
                this.sqlcommand.CommandText += String.Format(" select {0} from dado_local {1} {2} {3} {4}",
                    campos,
                    tabelasJoin,
                    condicoesWhere,
                    sumarizarPor,
                    ordenarPor);


                // The year bounds are the only parameters in every query. They are bound as int
                // against tempoAtual.ano, and BETWEEN includes both ends.
                this.sqlcommand.Parameters.Add("@tempoInicio", SqlDbType.Int).Value = periodoInicio;
                this.sqlcommand.Parameters.Add("@tempoFim", SqlDbType.Int).Value = periodoFim;

                // Fill takes the column names from the SQL aliases, so a column is named ano,
                // area_desmatada, total_area_desmatada and so on. The renaming below depends on
                // those exact names.
                this.sqlda.Fill(this.retdt);

                // Each rename runs only if the column is present, so one list of checks works for
                // every scale and for both grouping modes. A column with no matching check keeps
                // its SQL name, for example geocodigo_estado.
                if (this.retdt.Columns.Contains("ano"))
                {
                    this.retdt.Columns["ano"].ColumnName = "Ano";
                }
                // These four names come only from the Municipio select list.
                if (this.retdt.Columns.Contains("area_desmatada"))
                {
                    this.retdt.Columns["area_desmatada"].ColumnName = "Área desmatada\n(hectare)";
                }
                if (this.retdt.Columns.Contains("area_antropizada"))
                {
                    this.retdt.Columns["area_antropizada"].ColumnName = "Área antropizada\n(hectare)";
                }
                if (this.retdt.Columns.Contains("area_floresta"))
                {
                    this.retdt.Columns["area_floresta"].ColumnName = "Área florestal\n(hectare)";
                }
                if (this.retdt.Columns.Contains("area_hidrografia"))
                {
                    this.retdt.Columns["area_hidrografia"].ColumnName = "Área hidrográfica\n(hectare)";
                }

                // These names come from the Microrregiao, Mesorregiao, Estado and Regiao select
                // lists. The media_ headers are used for every one of these scales.
                if (this.retdt.Columns.Contains("total_area_desmatada"))
                {
                    this.retdt.Columns["total_area_desmatada"].ColumnName = "Área desmatada total\n(hectare)";
                }
                if (this.retdt.Columns.Contains("media_area_desmatada"))
                {
                    this.retdt.Columns["media_area_desmatada"].ColumnName = "Área desmatada\nMédia por município (hectare)";
                }
                if (this.retdt.Columns.Contains("total_variacao_area_desmatada"))
                {
                    this.retdt.Columns["total_variacao_area_desmatada"].ColumnName = "Variação anual do desmatamento\n(hectare)";
                }
                if (this.retdt.Columns.Contains("media_variacao_area_desmatada"))
                {
                    this.retdt.Columns["media_variacao_area_desmatada"].ColumnName = "Variação anual do desmatamento\nMédia por município (hectare)";
                }

                if (this.retdt.Columns.Contains("total_area_floresta"))
                {
                    this.retdt.Columns["total_area_floresta"].ColumnName = "Área florestal total\n(hectare)";
                }
                if (this.retdt.Columns.Contains("media_area_floresta"))
                {
                    this.retdt.Columns["media_area_floresta"].ColumnName = "Área florestal\nMédia por município (hectare)";
                }
                if (this.retdt.Columns.Contains("total_variacao_area_floresta"))
                {
                    this.retdt.Columns["total_variacao_area_floresta"].ColumnName = "Variação anual das florestas\n(hectare)";
                }
                if (this.retdt.Columns.Contains("media_variacao_area_floresta"))
                {
                    this.retdt.Columns["media_variacao_area_floresta"].ColumnName = "Variação anual das florestas\nMédia por município (hectare)";
                }
                if (this.retdt.Columns.Contains("total_area_antropizada"))
                {
                    this.retdt.Columns["total_area_antropizada"].ColumnName = "Área antropizadal\n(hectare)";
                }
                if (this.retdt.Columns.Contains("total_area_hidrografia"))
                {
                    this.retdt.Columns["total_area_hidrografia"].ColumnName = "Área hidrográfica\n(hectare)";
                }

                // Place columns exist only when sumarizarPorLocal is false, and each scale has
                // just some of them, so most of these checks do nothing on any given call.
                if (this.retdt.Columns.Contains("nome_municipio"))
                {
                    this.retdt.Columns["nome_municipio"].ColumnName = "Município";
                }
                if (this.retdt.Columns.Contains("nome_microrregiao"))
                {
                    this.retdt.Columns["nome_microrregiao"].ColumnName = "Microrregião";
                }
                if (this.retdt.Columns.Contains("nome_mesorregiao"))
                {
                    this.retdt.Columns["nome_mesorregiao"].ColumnName = "Mesorregião";
                }
                if (this.retdt.Columns.Contains("nome_estado"))
                {
                    this.retdt.Columns["nome_estado"].ColumnName = "Estado";
                }
                if (this.retdt.Columns.Contains("nome_regiao"))
                {
                    this.retdt.Columns["nome_regiao"].ColumnName = "Região";
                }

                return this.retdt;
            }
            catch (Exception)
            {
                // The exception is passed on unchanged. The finally block still disposes the
                // command and adapter first.
                throw;
            }
            finally
            {
                // The parameters, text and connection reference of the command end with this call.
                // The next call builds a new command, so nothing is carried over.
                this.sqlcommand.Dispose();
                this.sqlda.Dispose();
                this.retdt.Dispose();
            }
        }
    }
}

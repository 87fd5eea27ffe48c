using PERSISTENCIA;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Utilitarios;

namespace DAO
{
    /// <summary>
    /// Each public method runs one statement built on the spot and returns its result; nothing is
    /// cached between calls, and the only state that outlives a call is the persistence object
    /// handed to the constructor.
    /// </summary>
    public class GraficosDAO
    {
        /// <summary>
        /// Source of the SqlConnection that every command here runs on. No code in this class calls
        /// Open or Close on it, so the caller decides whether it is open. That matters for the two
        /// scalar methods, whose ExecuteScalar needs an open connection.
        /// </summary>
        private Persistencia _persistencia;

        /// <summary>
        /// Working objects shared by the query methods. Each method that uses them assigns new
        /// instances at its start and disposes them in its finally block. After a call they refer
        /// to disposed objects, and no value passes through them from one call to the next.
        /// </summary>
        DataTable retdt;
        SqlCommand sqlcommand;
        SqlDataAdapter sqlda;

        //constructor
        public GraficosDAO(ref Persistencia persistencia)
        {
            // The SqlConnection property is read from this object each time a command is created,
            // not copied here, so every query uses whatever connection the persistence object
            // exposes at that moment.
            _persistencia = persistencia;
        }

        /// <summary>
        /// Recupera o nome do local em função da escala
        /// </summary>
        /// <param name="geocodigoLocal">Geocodigo IBGE do município</param>
        /// <param name="escalaAgrupamento">Escala do município</param>
        /// <returns>Nome da escala de agrupamento</returns>
        public string selectNomeLocal(int geocodigoLocal, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                //inicializa o dado de retorno método
                string nomeLocal = string.Empty;

                //inicialização
                sqlcommand = new SqlCommand();
                // ExecuteScalar further down requires this connection to be open already. Unlike
                // SqlDataAdapter.Fill, it does not open a closed connection on its own; it throws
                // InvalidOperationException instead.
                sqlcommand.Connection = _persistencia.SqlConnection;

                string selectCampoNomeLocal = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // Each case chooses the display column and the geocode column to compare.
                    // Below Estado scale the place name is joined to nome_uf, so nome_municipio
                    // 'X' with nome_uf 'YY' gives 'X - YY'. Only these four scales are handled:
                    // any other value leaves both fragments empty, so the statement has neither a
                    // column nor a condition and the server raises an error.
                    case Util.EscalaLocal.Municipio:
                        selectCampoNomeLocal = " (local.nome_municipio + ' - ' + local.nome_uf) as local   ";
                        filtroGeocodigoLocal = " geocodigo_municipio = @geocodigoLocal ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoNomeLocal = " (local.nome_microrregiao + ' - ' + local.nome_uf) as local   ";
                        filtroGeocodigoLocal = " geocodigo_microrregiao = @geocodigoLocal ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoNomeLocal = " (local.nome_mesorregiao + ' - ' + local.nome_uf) as local   ";
                        filtroGeocodigoLocal = " geocodigo_mesorregiao = @geocodigoLocal ";
                        break;
                    case Util.EscalaLocal.Estado:
                        // At Estado scale the name is shown alone, without the nome_uf suffix used
                        // by the other three cases.
                        selectCampoNomeLocal = " (local.nome_estado) as local   ";
                        filtroGeocodigoLocal = " geocodigo_estado = @geocodigoLocal ";
                        break;
                }
                

                //---------PARAMETROS----------

                //parametro local
                sqlcommand.Parameters.Add("@geocodigoLocal", SqlDbType.Int).Value = geocodigoLocal;
                

                //----------- SELECT ----------------

                sqlcommand.CommandText =
                    string.Format("select {0} from local where {1}"
                    , selectCampoNomeLocal
                    , filtroGeocodigoLocal);


                //-------------- RETORNO---------------

                //preenche o retorno do método com os dados
                nomeLocal = sqlcommand.ExecuteScalar().ToString();


                // ExecuteScalar returns the first column of the first row. If several local rows
                // match the geocode, the name comes from whichever one the server returns first.
                // With no matching row it returns null and the ToString call throws
                // NullReferenceException. A SQL NULL name comes back as DBNull and becomes an
                // empty string.
                return nomeLocal;
            }
            catch (Exception)
            {
                // A bare throw rethrows the same exception with its original stack trace. The
                // finally block still runs and disposes the command before the exception leaves
                // the method.
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
            }
        }

        /// <summary>
        /// Yearly deforested area for one place, grouped at the requested scale, with the change
        /// from the previous year. geocodigoLocal must have a value at every scale except Regiao,
        /// where nomeLocal is matched instead. The returned view wraps a table whose columns are
        /// ano, the scale columns, area_desmatada and variacao_anual.
        /// </summary>
        public DataView selectEvolucaoManejo(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Evolução do desmatamento");
                // The command is new, so its CommandText starts as an empty string and the +=
                // further down leaves only this one statement in it. The adapter wraps this same
                // command, so the parameters added below are what Fill sends.
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;
                      
                // Prefix for the filter. Each of the five scale cases below writes the condition
                // that follows it, so the clause is never sent empty for those scales.
                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // Each scale adds its name and geocode columns after the year and repeats the
                    // same columns for grouping. The grouping text ends with a comma on purpose,
                    // because tempoAtual.ano is appended after the switch. The Municipio,
                    // Microrregiao and Mesorregiao cases also carry nome_estado, so places with
                    // the same name in different states stay apart.
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio"
                                            + "  ,local.nome_estado"
                                            + "  ,local.geocodigo_municipio    ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao "
                                            + "  ,local.nome_estado"
                                            + "  ,local.geocodigo_microrregiao     ";
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao"
                                            + "  ,local.nome_estado"
                                            + "  ,local.geocodigo_mesorregiao  ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado"
                                            + "  ,local.geocodigo_estado   ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado," +
                                        " ";
                        break;
                    // Regiao has no geocode column in this query. Its rows are identified by
                    // nome_regiao alone, and the filter below matches it through the @nomeLocal
                    // parameter.
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao    ";
                        selectGroupby = " local.nome_regiao, ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano " +
                                      " " + selectCampoEscala +
                                      "   ,sum(manejo.area_desmatada) as area_desmatada" +
                                      "  ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as variacao_anual " +
                                      "  ";

                // The year is always the last grouping column. Worked example at Estado scale: the
                // list becomes ' local.nome_estado , local.geocodigo_estado,  tempoAtual.ano '.
                // That gives one row per state and year, ordered by state name, then geocode, then
                // year.
                selectGroupby += " tempoAtual.ano ";

                // The order clause is copied before the 'group by' prefix is added to the same
                // variable. If these two lines were swapped, the order clause would start with
                // 'order by  group by' and the server would reject it.
                selectOrderBy = " order by " + selectGroupby;

                // variacao_anual sums, per group and year, each place's area minus that same
                // place's area a year earlier. The earlier area comes from the left joins built
                // next: dadoAnterior is the dado_local row with the same idlocal whose tempo has
                // ano one less. Example: 120 this year and 100 last year add 20. In the first year
                // there is no earlier row, so the difference is NULL and sum skips it. The column
                // is NULL when no place in the group has an earlier year.
                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join manejo on manejo.id = dado_local.id " +
                                      "                    " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      " left outer join dado_local dadoAnterior on " +
                                      "               dadoAnterior.idtempo = " +
                                      "               (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1) " +
                                      "              and dadoAnterior.idlocal = local.id" +
                                      "            " +
                                      " left outer join manejo manejoAnterior on manejoAnterior.id = dadoAnterior.id"+
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // Regiao is matched by name through a parameter. The other four scales read
                    // geocodigoLocal.Value, so a null geocode at those scales throws
                    // InvalidOperationException before any SQL is sent.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }                

                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial +  filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);

                

                //------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // Fill has already read every row into the table, so the view holds data that no
                // longer needs the connection. Rows come sorted by the order clause built above.
                return dtview;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }//selectEvolucaoManejo

        /// <summary>
        /// Yearly summed producao_pecuaria.producao for one place, with the same grouping, filter
        /// and previous-year deforestation change as selectEvolucaoManejo. Only the first measure
        /// differs; variacao_anual still comes from manejo.
        /// </summary>
        public DataView selectEvolucaoManejoPecuaria(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Uso da terra e rebanho bovino");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // Every non-aggregated column added to the select here must also appear in the
                    // grouping text, or SQL Server rejects the query. The two strings in each case
                    // have to be edited together.
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_municipio    ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao " +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_microrregiao     ";
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_mesorregiao  ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado" +
                                            "  ,local.geocodigo_estado   ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao    ";
                        selectGroupby = " local.nome_regiao, ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala +
                                      "   ,sum(producao_pecuaria.producao) as producao_pecuaria" +
                                      "  ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as variacao_anual " +
                                      "  ";

                // Example at Municipio scale with geocode 1234567: grouping and ordering run by
                // nome_municipio, nome_estado, geocodigo_municipio and then ano. The where clause
                // reads ' local.geocodigo_municipio = 1234567 '.
                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                // In the joins built next, manejo and producao_pecuaria are both inner-joined on
                // the dado_local id, so a place and year counts only if it has a row in each
                // table. The subquery that finds last year's tempo id must return at most one row
                // per year; SQL Server raises an error if it returns several.
                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join manejo on manejo.id = dado_local.id " +
                                      "                    " +
                                      " inner join producao_pecuaria on producao_pecuaria.id = dado_local.id" +
                                      "            " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      " left outer join dado_local dadoAnterior on " +
                                      "               dadoAnterior.idtempo = " +
                                      "               (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1) " +
                                      "              and dadoAnterior.idlocal = local.id" +
                                      "            " +
                                      " left outer join manejo manejoAnterior on manejoAnterior.id = dadoAnterior.id" +
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // nomeLocal ?? string.Empty keeps the parameter's Value from being null. A
                    // SqlParameter whose Value is null is left out of the request, and SQL Server
                    // then reports @nomeLocal as not supplied.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        // The geocode is formatted into the text as an integer, so only digits and
                        // possibly a minus sign can reach the statement from this argument.
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);

                //--------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // Callers bind to the columns ano, the scale columns, producao_pecuaria and
                // variacao_anual. The table is named 'Uso da terra e rebanho bovino'.
                return dtview;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }//selectEvolucaoManejoPecuaria

        /// <summary>
        /// Yearly harvested area of the crop whose cultura_agricola.nome equals culturaAgricola,
        /// for one place at the chosen scale, beside the previous-year deforestation change
        /// computed as in selectEvolucaoManejo.
        /// </summary>
        public DataView selectEvolucaoManejoAgricultura(int? geocodigoLocal, string nomeLocal, string culturaAgricola, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Uso da Terra e agricultura");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // At Microrregiao scale, for example, the select gains nome_microrregiao,
                    // nome_estado and geocodigo_microrregiao, and the grouping lists the same
                    // three ahead of the year.
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_municipio    ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao " +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_microrregiao     ";
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_mesorregiao  ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado" +
                                            "  ,local.geocodigo_estado   ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao    ";
                        selectGroupby = " local.nome_regiao, ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala +
                                      "   ,sum(producao_agricultura.area_colhida) as area_colhida" +
                                      "  ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as variacao_anual " +
                                      "  ";

                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                // In the joins built next, producao_agricultura and manejo both join on the
                // dado_local id, and cultura_agricola is reached through
                // producao_agricultura.idcultura. The crop is then chosen by name, so
                // cultura_agricola rows sharing that name are summed together.
                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join manejo on manejo.id = dado_local.id " +
                                      "                    " +
                                      " inner join producao_agricultura on producao_agricultura.id = dado_local.id" +
                                      "            " +
                                      " inner join cultura_agricola on cultura_agricola.id = producao_agricultura.idcultura" +
                                      "   " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      " left outer join dado_local dadoAnterior on " +
                                      "               dadoAnterior.idtempo = " +
                                      "               (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1) " +
                                      "              and dadoAnterior.idlocal = local.id" +
                                      "            " +
                                      " left outer join manejo manejoAnterior on manejoAnterior.id = dadoAnterior.id" +
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // Whichever case runs must write a complete condition, because the crop filter
                    // appended after this switch begins with 'and' and is placed right after it.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }

                //filtro cultura agrícola ---------------------
                filtroGeocodigoLocal += "   and cultura_agricola.nome = @cultura    ";
                //param
                sqlcommand.Parameters.Add("@cultura", SqlDbType.VarChar).Value = culturaAgricola;

                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);

                //--------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // @cultura is bound without a null guard: a null culturaAgricola leaves the
                // parameter's Value null, so it is not sent and Fill throws before reaching this
                // return.
                return dtview;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }//selectEvolucaoManejoAgricultura

        /// <summary>
        /// Yearly harvested area, area set for harvest and their difference for one crop and place.
        /// It reads only production data, so it has no manejo join and no previous-year comparison;
        /// a year needs just a producao_agricultura row for the crop.
        /// </summary>
        public DataView selectEvolucaoAgriculturaArea(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento, string nomeCulturaAgricola)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Evolução da agricultura");
                // The adapter is created on the command before any text exists; it only keeps a
                // reference, so the text and parameters added later are what Fill executes.
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_municipio    ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao " +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_microrregiao ";
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_mesorregiao  ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado" +
                                            "  ,local.geocodigo_estado   ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado," +
                                        " ";
                        break;
                    // As in the other yearly queries, Regiao selects and groups by nome_regiao
                    // alone, so the result has no geocode column at this scale.
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao    ";
                        selectGroupby = " local.nome_regiao, ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala +
                                      "   ,sum(producao_agricultura.area_colhida) as area_colhida" +
                                      "   ,sum(producao_agricultura.area_destinada_colheita) as area_destinada_colheita" +
                                      "  ,sum(producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) as area_perdida" +
                                      "  ";

                // area_perdida is computed row by row as area_destinada_colheita minus
                // area_colhida and then summed: 120 destined and 100 harvested give 20. A row with
                // only one of the two values gives NULL for its difference. That sum skips it,
                // while the value it does have still counts in its own sum.
                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                // After this line the grouping text starts with 'group by' and the ordering text
                // with 'order by'; both end with tempoAtual.ano.
                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join producao_agricultura on producao_agricultura.id = dado_local.id" +
                                      "            " +
                                      " inner join cultura_agricola on cultura_agricola.id = producao_agricultura.idcultura" +
                                      "   " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // The location condition comes first in the where clause. The crop name and
                    // the not-null test are appended after it with 'and', inside the same clause.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }
                //filtro de fato
                filtroGeocodigoLocal += "   and cultura_agricola.nome = @cultura   " +
                                        "   and (producao_agricultura.area_destinada_colheita is not null or producao_agricultura.area_colhida is not null) ";
                //param
                sqlcommand.Parameters.Add("@cultura", SqlDbType.VarChar).Value = nomeCulturaAgricola;


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);

                //----------------------


                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // The not-null condition keeps rows that have at least one of the two areas. A
                // year whose rows have neither area is left out of the result instead of appearing
                // with NULL in every measure.
                return dtview;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }//selectEvolucaoAgriculturaArea

        /// <summary>
        /// Yearly summed producao of one crop for one place, built like
        /// selectEvolucaoAgriculturaArea but with a single measure and a not-null test on producao
        /// alone.
        /// </summary>
        public DataView selectEvolucaoAgriculturaProducao(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento, string nomeCulturaAgricola)
        {
            // The table created next has the same name as in selectEvolucaoAgriculturaArea and
            // selectEvolucaoAgriculturaValorProducao, so TableName alone does not tell these three
            // results apart.
            try
            {
                //inicialização
                retdt = new DataTable("Evolução da agricultura");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // At Mesorregiao scale, for example, the select gains nome_mesorregiao,
                    // nome_estado and geocodigo_mesorregiao, and the grouping lists the same three
                    // before the year.
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_municipio    ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao " +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_microrregiao ";
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_mesorregiao  ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado" +
                                            "  ,local.geocodigo_estado   ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao    ";
                        selectGroupby = " local.nome_regiao, ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala +
                                      "   ,sum(producao_agricultura.producao) as producao" +
                                      "  ";

                // With one aggregate, each output row is one place, one year and one total.
                // Example: two local rows in the requested microrregiao with 300 and 200 in one
                // year give one Microrregiao row of 500 for that year.
                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join producao_agricultura on producao_agricultura.id = dado_local.id" +
                                      "            " +
                                      " inner join cultura_agricola on cultura_agricola.id = producao_agricultura.idcultura" +
                                      "   " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // At Regiao scale the only parameters sent are @nomeLocal and the @cultura
                    // added after this switch. At the other scales @cultura is the only one.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }
                //filtro de fato
                filtroGeocodigoLocal += "   and cultura_agricola.nome = @cultura   " +
                                        "    and producao_agricultura.producao is not null  ";
                //param
                sqlcommand.Parameters.Add("@cultura", SqlDbType.VarChar).Value = nomeCulturaAgricola;


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);

                //----------------------


                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);

                // Rows whose producao is NULL are removed by the extra condition, so a year with
                // no recorded production is absent rather than present with a NULL total.
                return dtview;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }//selectEvolucaoAgriculturaProducao

        /// <summary>
        /// Yearly summed valor_monetario of one crop for one place. It has the same structure as
        /// selectEvolucaoAgriculturaProducao, and only the measure and its not-null test differ.
        /// </summary>
        public DataView selectEvolucaoAgriculturaValorProducao(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento, string nomeCulturaAgricola)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Evolução da agricultura");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // At Municipio scale the query returns one row per year with nome_municipio,
                    // nome_estado and geocodigo_municipio beside the summed value, because the
                    // filter fixes a single municipio geocode.
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_municipio    ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao " +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_microrregiao ";
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_mesorregiao  ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado" +
                                            "  ,local.geocodigo_estado   ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao    ";
                        selectGroupby = " local.nome_regiao, ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala +
                                      "   ,sum(producao_agricultura.valor_monetario) as valor_monetario" +
                                      "  ";

                // The value is summed exactly as stored in producao_agricultura.valor_monetario;
                // no conversion or adjustment is applied in this query.
                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join producao_agricultura on producao_agricultura.id = dado_local.id" +
                                      "            " +
                                      " inner join cultura_agricola on cultura_agricola.id = producao_agricultura.idcultura" +
                                      "   " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // The location filter and the crop filter go into one where clause joined by
                    // 'and', so a row must satisfy both to count.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }
                //filtro de fato
                filtroGeocodigoLocal += "   and cultura_agricola.nome = @cultura" +
                                        "   " +
                                        "    and producao_agricultura.valor_monetario is not null ";
                //param
                sqlcommand.Parameters.Add("@cultura", SqlDbType.VarChar).Value = nomeCulturaAgricola;


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);

                //----------------------


                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // Columns returned: ano, the scale columns and valor_monetario. Years whose rows
                // all have NULL valor_monetario do not appear.
                return dtview;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
                sqlda.Dispose();
                retdt.Dispose();
            }
        }//selectEvolucaoAgriculturaValorProducao

        /// <summary>
        /// Returns the soil class linked to the station labelled nomeEstacao within the given
        /// place. It follows estacao.idtiposolo to tipo_solo and filters through the station's
        /// local row.
        /// </summary>
        public string selectTipoSolo(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento, string nomeEstacao)
        {
            try
            {
                //inicializa o dado de retorno método
                string classeTipoSolo = string.Empty;

                //inicialização
                sqlcommand = new SqlCommand();
                // As in selectNomeLocal, the connection has to be open before the ExecuteScalar
                // call at the end of this method.
                sqlcommand.Connection = _persistencia.SqlConnection;

                string selectCampoNomeLocal = string.Empty;
                string filtroGeocodigoLocal = string.Empty;


                // This fragment holds the column plus its own from and joins. The format string
                // below only puts 'select' before it and 'where' after it.
                string camposTipoSolo =
                   " tipo_solo.classe " +
                   "   " +
                   " from tipo_solo " +
                   "    " +
                   " inner join estacao on estacao.idtiposolo = tipo_solo.id " +
                   "    " +
                   " inner join local on local.id = estacao.idlocal ";
   

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // The scale decides which column is compared, but not which parameter is
                    // bound. That is chosen after the switch by whether geocodigoLocal has a
                    // value.
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal = " geocodigo_municipio = @geocodigoLocal ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal = " geocodigo_microrregiao = @geocodigoLocal ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal = " geocodigo_mesorregiao = @geocodigoLocal ";
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal = " geocodigo_estado = @geocodigoLocal ";
                        break;
                    // Regiao compares by name, so it works only when geocodigoLocal is null. The
                    // four geocode scales need a value.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal = " nome_regiao = @nomeLocal ";
                        break;
                }
                //---------PARAMETROS----------

                if (geocodigoLocal.HasValue)
                {
                    // Exactly one of @geocodigoLocal and @nomeLocal is bound, and it must match
                    // the scale. With a geocode at Regiao scale, or no geocode at another scale,
                    // the filter names a parameter that was never added, and the server rejects
                    // the statement. A null nomeLocal in the else branch is not sent either.
                    sqlcommand.Parameters.Add("@geocodigoLocal", SqlDbType.Int).Value = geocodigoLocal;
                }
                else
                {
                    sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal;
                }

                //anexa estação ao filtro de busca
                filtroGeocodigoLocal += " and (estacao.nome + ' (' + cast(estacao.altitude as varchar)) = @estacao ";
                

                //parametro estacao
                sqlcommand.Parameters.Add("@estacao", SqlDbType.VarChar).Value = nomeEstacao;



                //----------- SELECT ----------------

                sqlcommand.CommandText =
                    string.Format("select {0} where {1}"
                    , camposTipoSolo
                    , filtroGeocodigoLocal);


                //-------------- RETORNO---------------

                //preenche o retorno do método com os dados
                classeTipoSolo = sqlcommand.ExecuteScalar().ToString();


                // The station label is name, then ' (', then altitude cast to varchar. A station
                // 'Alfa' whose altitude casts to '300' matches only 'Alfa (300'. If several rows
                // match, ExecuteScalar takes the first row's class; with none it returns null, and
                // ToString throws.
                return classeTipoSolo;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                sqlcommand.Dispose();
            }
        }

        /// <summary>
        /// Monthly temperature, precipitation and potential evapotranspiration of one station, with
        /// no grouping. The place filter narrows the candidate stations, and the label picks the
        /// station.
        /// </summary>
        public DataView selectFatoresMeteorologicos(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento, string nomeEstacao)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Clima");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                // filtroComplemento is never filled in this method. The where clause is therefore
                // the scale condition plus the station condition, and nothing else.
                string selectCampos = string.Empty;
                string joinsTabelas = string.Empty;
                string filtroSituacao = string.Empty;
                string filtroComplemento = string.Empty;
                string orderBy = string.Empty;


                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //select campos
                selectCampos = " " +
                                      "   tempoAtual.mes" +
                                      "    ,tempoAtual.indice_mes" +
                                      "    ,temperatura.temp" +
                                      "    ,precipitacao.prec" +
                                      "    ,evapotranspiracao_potencial.etp" +
                                      " " ;


                // Rows are sorted by tempoAtual.indice_mes; mes is selected but plays no part in
                // the order. In the joins built next, temperature, precipitation and
                // evapotranspiration are each inner-joined on the dado_estacao id, so a month
                // appears only when all three rows exist for it.
                orderBy = " order by tempoAtual.indice_mes  ";

                //inner joins
                joinsTabelas = " " +
                               "   inner join estacao on estacao.id = dado_estacao.idestacao " +
                               "   " +
                               " inner join temperatura on temperatura.id = dado_estacao.id " +
                               "   inner join precipitacao on precipitacao.id = dado_estacao.id " +
                               "  inner join evapotranspiracao_potencial on evapotranspiracao_potencial.id = dado_estacao.id " +
                               "   inner join tempo tempoAtual on tempoAtual.id = dado_estacao.idtempo " +
                               "   " +
                               " inner join local on local.id = estacao.idlocal " +
                               "   " +
                               "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // The place condition applies to the local row reached through
                    // estacao.idlocal, so it restricts which stations qualify. The label condition
                    // appended after the switch then selects among them.
                    case Util.EscalaLocal.Regiao:
                        filtroSituacao += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroSituacao += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroSituacao += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroSituacao += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroSituacao += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }
                //filtro de fato
                filtroSituacao += "   and (estacao.nome + ' (' + cast(estacao.altitude as varchar)) = @estacao";
                //param
                sqlcommand.Parameters.Add("@estacao", SqlDbType.VarChar).Value = nomeEstacao;


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_estacao {1} {2} {3} "
                    , selectCampos
                    , joinsTabelas
                    , selectParcial + filtroSituacao + filtroComplemento
                    , orderBy);

                //----------------------


                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // Each matching dado_estacao row becomes one output row, so a station with twelve
                // monthly rows yields twelve rows. Columns are mes, indice_mes, temp, prec and
                // etp.
                return dtview;
            }
            catch (Exception)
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
        /// Monthly water-balance deficit and surplus of one station, taken from balanco_hidrico,
        /// with the deficit's sign flipped, ordered by month index.
        /// </summary>
        public DataView selectBalancoHidricoExtratoSimples(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento, string nomeEstacao)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Extrato simples");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampos = string.Empty;
                string joinsTabelas = string.Empty;
                string filtroSituacao = string.Empty;
                string filtroComplemento = string.Empty;
                string orderBy = string.Empty;


                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //select campos
                selectCampos = " " +
                                      "   tempoAtual.mes" +
                                      "    ,tempoAtual.indice_mes" +
                                      "    ,(balanco_hidrico.def*(-1)) as def" +
                                      "    ,balanco_hidrico.exc" +
                                      " ";

                // def is multiplied by -1, so a stored deficit of 15 comes out as -15, while exc
                // stays as stored. When both are stored as positive numbers, the two columns have
                // opposite signs.
                orderBy = " order by tempoAtual.indice_mes  ";

                //inner joins
                joinsTabelas = " " +
                               "  inner join estacao on estacao.id = dado_estacao.idestacao " +
                               "   " +
                               " inner join balanco_hidrico on balanco_hidrico.id = dado_estacao.id " +
                               "  inner join tempo tempoAtual on tempoAtual.id = dado_estacao.idtempo " +
                               "   " +
                               " inner join local on local.id = estacao.idlocal " +
                               "   " +
                               "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // Nothing here limits the result to one station. If two stations in the chosen
                    // place share the same label, both contribute their monthly rows, interleaved
                    // by indice_mes.
                    case Util.EscalaLocal.Regiao:
                        filtroSituacao += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroSituacao += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroSituacao += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroSituacao += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroSituacao += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }
                //filtro de fato
                filtroSituacao += "   and (estacao.nome + ' (' + cast(estacao.altitude as varchar)) = @estacao";
                //param
                sqlcommand.Parameters.Add("@estacao", SqlDbType.VarChar).Value = nomeEstacao;


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_estacao {1} {2} {3} "
                    , selectCampos
                    , joinsTabelas
                    , selectParcial + filtroSituacao + filtroComplemento
                    , orderBy);

                //----------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // Columns seen by callers: mes, indice_mes, def and exc. The table is named
                // 'Extrato simples'.
                return dtview;
            }
            catch (Exception)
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
        /// Like selectBalancoHidricoExtratoSimples, but it also splits balanco_hidrico.alt into
        /// rep, its non-negative part, and ret, its negative part.
        /// </summary>
        public DataView selectBalancoHidricoExtratoCompleto(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento, string nomeEstacao)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Extrato completo");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampos = string.Empty;
                string joinsTabelas = string.Empty;
                string filtroSituacao = string.Empty;
                string filtroComplemento = string.Empty;
                string orderBy = string.Empty;


                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //select campos
                selectCampos = " " +
                                      "   tempoAtual.mes" +
                                      "    ,tempoAtual.indice_mes" +
                                      "    ,iif(balanco_hidrico.alt >=0, balanco_hidrico.alt,0) as rep" +
                                      "    ,iif(balanco_hidrico.alt < 0, balanco_hidrico.alt,0) as ret" +
                                      "    ,(balanco_hidrico.def*(-1)) as def" +
                                      "    ,balanco_hidrico.exc" +
                                      " ";

                // iif splits alt: 12 gives rep 12 and ret 0, -8 gives rep 0 and ret -8, and 0
                // gives 0 in both. A NULL alt makes both tests unknown, so iif takes the else
                // branch and both columns are 0.
                orderBy = " order by tempoAtual.indice_mes  ";

                //inner joins
                joinsTabelas = " " +
                               "  inner join estacao on estacao.id = dado_estacao.idestacao " +
                               "   " +
                               " inner join balanco_hidrico on balanco_hidrico.id = dado_estacao.id " +
                               "  inner join tempo tempoAtual on tempoAtual.id = dado_estacao.idtempo " +
                               "   " +
                               " inner join local on local.id = estacao.idlocal " +
                               "   " +
                               "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // The place and station filters here match those of the other station queries,
                    // so the rows cover the same station and months as
                    // selectBalancoHidricoExtratoSimples.
                    case Util.EscalaLocal.Regiao:
                        filtroSituacao += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroSituacao += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroSituacao += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroSituacao += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroSituacao += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }
                //filtro de fato
                filtroSituacao += "   and (estacao.nome + ' (' + cast(estacao.altitude as varchar)) = @estacao";
                //param
                sqlcommand.Parameters.Add("@estacao", SqlDbType.VarChar).Value = nomeEstacao;


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_estacao {1} {2} {3} "
                    , selectCampos
                    , joinsTabelas
                    , selectParcial + filtroSituacao + filtroComplemento
                    , orderBy);

                //----------------------


                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // Columns come out as mes, indice_mes, rep, ret, def and exc. ret and def both
                // carry negative signs for withdrawals and deficits stored as in the examples
                // above.
                return dtview;
            }
            catch (Exception)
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
        /// Monthly soil water storage for one station, beside the cad value of the station's soil
        /// (estacao.idtiposolo).
        /// </summary>
        public DataView selectBalancoHidricoArmazenamento(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento, string nomeEstacao)
        {
            // cad is read through the station's tipo_solo row and repeats unchanged on every
            // monthly row, beside that month's arm.
            try
            {
                //inicialização
                retdt = new DataTable("Armazenamento");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampos = string.Empty;
                string joinsTabelas = string.Empty;
                string filtroSituacao = string.Empty;
                string filtroComplemento = string.Empty;
                string orderBy = string.Empty;


                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //select campos
                selectCampos = " " +
                                      "   tempoAtual.mes" +
                                      "    ,tempoAtual.indice_mes" +
                                      "    ,balanco_hidrico.arm" +
                                      "    ,tipo_solo.cad " +
                                      " ";

                // tipo_solo is inner-joined in the joins built next. A station without idtiposolo,
                // or whose tipo_solo row is missing, yields no rows at all, not rows with a NULL
                // cad.
                orderBy = " order by tempoAtual.indice_mes  ";

                //inner joins
                joinsTabelas = " " +
                               "  inner join estacao on estacao.id = dado_estacao.idestacao " +
                               "   " +
                               " inner join balanco_hidrico on balanco_hidrico.id = dado_estacao.id " +
                               "  inner join tipo_solo on tipo_solo.id = estacao.idtiposolo " +
                               "  inner join tempo tempoAtual on tempoAtual.id = dado_estacao.idtempo " +
                               "   " +
                               " inner join local on local.id = estacao.idlocal " +
                               "   " +
                               "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // Regiao is matched through the parameter bound in this case. The other scales
                    // embed geocodigoLocal.Value, which throws when the geocode is null.
                    case Util.EscalaLocal.Regiao:
                        filtroSituacao += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroSituacao += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroSituacao += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroSituacao += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroSituacao += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }
                //filtro de fato
                filtroSituacao += "   and (estacao.nome + ' (' + cast(estacao.altitude as varchar)) = @estacao";
                //param
                sqlcommand.Parameters.Add("@estacao", SqlDbType.VarChar).Value = nomeEstacao;


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_estacao {1} {2} {3} "
                    , selectCampos
                    , joinsTabelas
                    , selectParcial + filtroSituacao + filtroComplemento
                    , orderBy);

                //----------------------


                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // Columns returned: mes, indice_mes, arm and cad. The table is named
                // 'Armazenamento'.
                return dtview;
            }
            catch (Exception)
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
        /// Monthly actual evapotranspiration, potential evapotranspiration and precipitation of one
        /// station. They come from three tables that share the dado_estacao id.
        /// </summary>
        public DataView selectBalancoHidricoEntradasSaidas(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento, string nomeEstacao)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Parâmetros climáticos");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampos = string.Empty;
                string joinsTabelas = string.Empty;
                string filtroSituacao = string.Empty;
                string filtroComplemento = string.Empty;
                string orderBy = string.Empty;


                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //select campos
                selectCampos = " " +
                                      "   tempoAtual.mes" +
                                      "    ,tempoAtual.indice_mes" +
                                      "    ,balanco_hidrico.etr" +
                                      "    ,evapotranspiracao_potencial.etp " +
                                      "    ,precipitacao.prec" +
                                      " ";

                // Columns come out as mes, indice_mes, etr, etp and prec. The inner joins built
                // next drop any month missing one of balanco_hidrico, evapotranspiracao_potencial
                // or precipitacao.
                orderBy = " order by tempoAtual.indice_mes  ";

                //inner joins
                joinsTabelas = " " +
                               "  inner join estacao on estacao.id = dado_estacao.idestacao " +
                               "   " +
                               " inner join balanco_hidrico on balanco_hidrico.id = dado_estacao.id " +
                               "  inner join evapotranspiracao_potencial on evapotranspiracao_potencial.id = dado_estacao.id " +
                               "  inner join precipitacao on precipitacao.id = dado_estacao.id " +
                               "  inner join tempo tempoAtual on tempoAtual.id = dado_estacao.idtempo " +
                               "   " +
                               " inner join local on local.id = estacao.idlocal " +
                               "   " +
                               "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // The station label condition appended after this switch is the same
                    // expression used by selectTipoSolo, so both resolve the same station for the
                    // same nomeEstacao.
                    case Util.EscalaLocal.Regiao:
                        filtroSituacao += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroSituacao += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroSituacao += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroSituacao += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroSituacao += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }
                //filtro de fato
                filtroSituacao += "   and (estacao.nome + ' (' + cast(estacao.altitude as varchar)) = @estacao";
                //param
                sqlcommand.Parameters.Add("@estacao", SqlDbType.VarChar).Value = nomeEstacao;


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_estacao {1} {2} {3} "
                    , selectCampos
                    , joinsTabelas
                    , selectParcial + filtroSituacao + filtroComplemento
                    , orderBy);

                //----------------------


                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                DataView dtview = new DataView(retdt);


                // The table is named 'Parâmetros climáticos'. The view sorts nothing itself; the
                // order comes from the SQL.
                return dtview;
            }
            catch (Exception)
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
        /// Report form of selectEvolucaoManejo. It uses the same place filter and previous-year
        /// comparison, but returns the table itself with the columns ano, nomelocal, geocodigo,
        /// areadesmatadatotal and areadesmatadavariacaoanual.
        /// </summary>
        public DataTable selectEvolucaoManejoRelatorio(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Evolução do desmatamento");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // nomelocal is built in SQL from nome_municipio and nome_uf, for example 'X -
                    // YY'. SQL Server does not accept a select alias in group by, so both source
                    // columns are grouped.
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += "   ,(local.nome_municipio + ' - ' + local.nome_uf) as nomelocal" +
                                             "   ,local.geocodigo_municipio as geocodigo" +
                                             "   " ;
                        selectGroupby = "   local.geocodigo_municipio" +
                                        "   ,local.nome_municipio" +
                                        "   ,local.nome_uf" +
                                        "   ,";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += "   ,(local.nome_microrregiao + ' - ' + local.nome_uf) as nomelocal" +
                                             "   ,local.geocodigo_microrregiao as geocodigo" +
                                             "   ";
                        selectGroupby = "   local.geocodigo_microrregiao" +
                                        "   ,local.nome_microrregiao" +
                                        "   ,local.nome_uf" +
                                        "   ,";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += "   ,(local.nome_mesorregiao + ' - ' + local.nome_uf) as nomelocal" +
                                             "   ,local.geocodigo_mesorregiao as geocodigo" +
                                             "   ";
                        selectGroupby = "   local.geocodigo_mesorregiao" +
                                        "   ,  local.nome_mesorregiao" +
                                        "   ,  local.nome_uf" +
                                        "   ,  ";
                        break;
                    // At Estado scale nomelocal is nome_estado alone. nome_uf still appears in the
                    // grouping text, though it is not selected.
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += "   ,local.nome_estado as nomelocal" +
                                             "    ,local.geocodigo_estado as geocodigo";
                        selectGroupby = "   local.geocodigo_estado" +
                                        "   ,local.nome_estado" +
                                        "   ,local.nome_uf" +
                                        "  ,";
                        break;
                    // At Regiao scale there is no geocodigo column, so code that reads geocodigo
                    // from this report must allow for its absence here.
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += "   ,local.nome_regiao  as nomelocal";
                        selectGroupby = "   local.nome_regiao,";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala +
                                      "   ,sum(manejo.area_desmatada) as areadesmatadatotal" +
                                      "  ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as areadesmatadavariacaoanual " +
                                      "  ";

                // Ordering follows the grouping text: at Municipio scale rows are sorted by
                // geocodigo_municipio first, then the names, then the year. The chart query sorts
                // by name first.
                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join manejo on manejo.id = dado_local.id " +
                                      "                    " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      " left outer join dado_local dadoAnterior on " +
                                      "               dadoAnterior.idtempo = " +
                                      "               (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1) " +
                                      "              and dadoAnterior.idlocal = local.id" +
                                      "            " +
                                      " left outer join manejo manejoAnterior on manejoAnterior.id = dadoAnterior.id" +
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // The filter cases are the same as in the chart query, so for a given place
                    // both return the same years.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);



                //------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);

                // The table is returned directly, so callers read the report aliases above as its
                // column names.
                return retdt;
            }
            catch (Exception)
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
        /// Yearly social-vulnerability index of one place at the chosen scale. It returns the
        /// general index and three parts, each averaged over the local rows in the group.
        /// </summary>
        public DataTable selectIVSRelatorio(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Índice de vulnerabilidade social");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_municipio    ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao " +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_microrregiao";
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_mesorregiao  ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado" +
                                            "  ,local.geocodigo_estado   ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao    ";
                        selectGroupby = " local.nome_regiao, ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala +
                                      "   ,avg(indice_vulnerabilidade_social.geral) as ivsgeral" +
                                      "   ,avg(indice_vulnerabilidade_social.capital_humano)  as ivscapitalhumano" +
                                      "   ,avg(indice_vulnerabilidade_social.trabalho_renda)  as ivstrabalhorenda" +
                                      "   ,avg(indice_vulnerabilidade_social.infraestrutura_urbana)  as ivsinfraestruturaurbana" +
                                      "  ";

                // avg weighs every row equally: geral 0.3 and 0.5 for two municipios in the same
                // microrregiao and year give ivsgeral 0.4, whatever their size. NULLs are skipped,
                // so a part that is NULL in one of two rows equals the other row's value.
                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                // The joins built next use only indice_vulnerabilidade_social, tempo and local.
                // There is no previous-year comparison, and a year appears only where that table
                // has a row for the place.
                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join indice_vulnerabilidade_social on indice_vulnerabilidade_social.id = dado_local.id " +
                                      "    " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // At Regiao scale this average spans every local row of the named region for
                    // the year.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }                

                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);



                //------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                return retdt;
            }
            catch (Exception)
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
        /// Report form of selectEvolucaoManejoPecuaria. It returns the table with the columns ano,
        /// the scale columns, producaopecuaria and areadesmatadavariacaoanual.
        /// </summary>
        public DataTable selectEvolucaoManejoPecuariaRelatorio(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Evolução do desmatamento e evolução do rebanho bovino");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // The scale columns keep their source names in this report (nome_municipio,
                    // nome_estado and so on), unlike selectEvolucaoManejoRelatorio, which aliases
                    // them as nomelocal and geocodigo.
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_municipio    ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao " +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_microrregiao "; 
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_mesorregiao  ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado" +
                                            "  ,local.geocodigo_estado   ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao    ";
                        selectGroupby = " local.nome_regiao, ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala + 
                                      "   ,sum(producao_pecuaria.producao) as producaopecuaria" +
                                      "  ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as areadesmatadavariacaoanual " +
                                      "  ";

                // tempoAtual.ano closes the grouping list whose trailing comma was written in each
                // case above. Without that comma the two columns would run together.
                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                // manejo and producao_pecuaria are both inner-joined, so only place-years with
                // deforestation and herd rows appear. The previous-year join adds NULL when the
                // earlier year is missing, which leaves the change NULL for that place.
                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join manejo on manejo.id = dado_local.id " +
                                      "                    " +
                                      " inner join producao_pecuaria on producao_pecuaria.id = dado_local.id" +
                                      "            " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      " left outer join dado_local dadoAnterior on " +
                                      "               dadoAnterior.idtempo = " +
                                      "               (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1) " +
                                      "              and dadoAnterior.idlocal = local.id" +
                                      "            " +
                                      " left outer join manejo manejoAnterior on manejoAnterior.id = dadoAnterior.id" +
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // Regiao binds the name; the geocode cases embed the integer, as in the other
                    // yearly reports.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);



                //------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                return retdt;
            }
            catch (Exception)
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

        public DataTable selectPecuariaRelatorio(int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento)
        {
            // Precondition: geocodigoLocal must have a value for every scale except Regiao. A
            // group whose area sum is zero makes the server raise a divide-by-zero error; one whose
            // herd sum is zero gets a null poupaterra.
            try
            {
                //inicialização
                retdt = new DataTable("Pecuária");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // Scale columns are selected under their source names, matching the grouping
                    // list below them.
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_municipio    ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao " +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_microrregiao ";
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_mesorregiao  ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado" +
                                            "  ,local.geocodigo_estado   ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao    ";
                        selectGroupby = " local.nome_regiao, ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala + 
                                      "   ,sum(intensificacao_pastagem.intensificacao) as intensificacaopasto" +
                                      "   ,(sum(producao_pecuaria.producao)/sum(local.area_municipio)) as taxalotacaoatual" +
                                      "  ,((3.3 * sum(local.area_municipio))/nullif(sum(producao_pecuaria.producao)/sum(local.area_municipio), 0))-sum(local.area_municipio) as poupaterra" +
                                      "  ";

                // taxalotacaoatual divides the summed herd by the summed area_municipio for the
                // group: 500 head over 1000 area units gives 0.5. poupaterra is then 3.3 times the
                // area divided by that rate, minus the area: 3300 / 0.5 - 1000 = 5600. If both
                // sums are integer columns, SQL Server's integer division truncates the rate, so
                // 500/1000 would give 0.
                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                // In the joins built next, intensificacao_pastagem is matched on
                // dado_local.idlocal, not on the dado_local id, so its rows attach by place
                // whatever the year. Being a left join, a place without them keeps its rows and
                // has NULL intensificacaopasto.
                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " inner join producao_pecuaria on producao_pecuaria.id = dado_local.id" +
                                      "            " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      " left outer join dado_local dadoAnterior on " +
                                      "               dadoAnterior.idtempo = " +
                                      "               (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1) " +
                                      "              and dadoAnterior.idlocal = local.id" +
                                      "            " +
                                      " left outer join intensificacao_pastagem on intensificacao_pastagem.id = dado_local.idlocal" +
                                      " left outer join manejo manejoAnterior on manejoAnterior.id = dadoAnterior.id" +
                                      "  ";

                //filtro situacao
                switch (escalaAgrupamento)
                {
                    // The place filter is the same as in the other yearly reports; it decides
                    // which local rows, and so which area_municipio values, enter the sums above.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);



                //------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                return retdt;
            }
            catch (Exception)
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
        /// Report of yearly deforestation change and crop figures per place, crop and year for a
        /// set of crops, each given by id or by type. arrIdCultura and arrTipoCultura are read in
        /// parallel, so for every index whose id is null, arrTipoCultura must have an entry at that
        /// index.
        /// </summary>
        public DataTable selectAgriculturaRelatorio(int? geocodigoLocal, string nomeLocal, Guid?[] arrIdCultura, Util.TipoCultura[] arrTipoCultura, Util.EscalaLocal escalaAgrupamento)
        {
            try
            {
                //inicialização
                retdt = new DataTable("Uso da Terra e agricultura");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                sqlcommand.Connection = _persistencia.SqlConnection;
                sqlcommand.Connection = _persistencia.SqlConnection;

                //manipula a query em relação a escala
                switch (escalaAgrupamento)
                {
                    // Crop name and type are added to both the select and the grouping at every
                    // scale, so each output row is one place, one crop and one year.
                    case Util.EscalaLocal.Municipio:
                        selectCampoEscala += " ,local.nome_municipio" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_municipio " +
                                            "  ,cultura_agricola.nome as nomecultura" +
                                            "  ,cultura_agricola.tipo ";
                        selectGroupby = " local.nome_municipio " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_municipio " +
                                        "  ,cultura_agricola.nome " +
                                        "  ,cultura_agricola.tipo," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        selectCampoEscala += " ,local.nome_microrregiao " +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_microrregiao  " +
                                            "  ,cultura_agricola.nome as nomecultura" +
                                            "  ,cultura_agricola.tipo "; 
                        selectGroupby = " local.nome_microrregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_microrregiao  " +
                                        "  ,cultura_agricola.nome " +
                                        "  ,cultura_agricola.tipo," +
                                        "  ";
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        selectCampoEscala += " ,local.nome_mesorregiao" +
                                            "  ,local.nome_estado" +
                                            "  ,local.geocodigo_mesorregiao   " +
                                            "  ,cultura_agricola.nome as nomecultura" +
                                            "  ,cultura_agricola.tipo ";
                        selectGroupby = " local.nome_mesorregiao " +
                                        "  ,local.nome_estado" +
                                        "  ,local.geocodigo_mesorregiao   " +
                                        "  ,cultura_agricola.nome " +
                                        "  ,cultura_agricola.tipo," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Estado:
                        selectCampoEscala += " ,local.nome_estado" +
                                            "  ,local.geocodigo_estado    " +
                                            "  ,cultura_agricola.nome as nomecultura" +
                                            "  ,cultura_agricola.tipo ";
                        selectGroupby = " local.nome_estado " +
                                        "  ,local.geocodigo_estado    " +
                                        "  ,cultura_agricola.nome " +
                                        "  ,cultura_agricola.tipo," +
                                        " ";
                        break;
                    case Util.EscalaLocal.Regiao:
                        selectCampoEscala += " ,local.nome_regiao" +
                                            "  ,cultura_agricola.nome as nomecultura" +
                                            "  ,cultura_agricola.tipo ";
                        selectGroupby = " local.nome_regiao" +
                                        "  ,cultura_agricola.nome " +
                                        "  ,cultura_agricola.tipo," +
                                        " ";
                        break;
                }

                //select campos
                string selectCampos = " " +
                                      "   tempoAtual.ano" +
                                      " " + selectCampoEscala +
                                      "   ,sum(manejo.area_desmatada - manejoAnterior.area_desmatada) as areadesmatadavariacaoanual" +
                                      "  ,sum(producao_agricultura.area_colhida) as areacolhida" +
                                      "  ,sum(producao_agricultura.area_destinada_colheita - producao_agricultura.area_colhida) as areaperdida" +
                                      "  ,sum(producao_agricultura.area_destinada_colheita) as areaplantada" +
                                      "  ,sum(producao_agricultura.producao) as producaoagricultura" +
                                      "  ,sum(producao_agricultura.valor_monetario) as valorproducao " +
                                      "  ";

                // Worked example at Regiao scale: the grouping becomes nome_regiao,
                // cultura_agricola.nome, cultura_agricola.tipo, tempoAtual.ano, and the order
                // clause follows the same sequence.
                selectGroupby += " tempoAtual.ano ";

                selectOrderBy = " order by " + selectGroupby;

                // manejo and producao_agricultura are left joins, but the inner join on
                // cultura_agricola compares producao_agricultura.idcultura, which is NULL when no
                // production row matched. Such rows drop out. manejo stays optional, and a
                // place-year without it has NULL areadesmatadavariacaoanual.
                selectGroupby = " group by " + selectGroupby;

                //inner joins
                string selectInnerJoin =
                                      " left outer join manejo on manejo.id = dado_local.id " +
                                      "                    " +
                                      " left outer join producao_agricultura on producao_agricultura.id = dado_local.id" +
                                      "            " +
                                      " inner join cultura_agricola on cultura_agricola.id = producao_agricultura.idcultura" +
                                      "   " +
                                      " inner join tempo tempoAtual on tempoAtual.id = dado_local.idtempo " +
                                      "              " +
                                      " inner join local on local.id = dado_local.idlocal " +
                                      "              " +
                                      " left outer join dado_local dadoAnterior on " +
                                      "               dadoAnterior.idtempo = " +
                                      "               (select tempo.id from tempo where tempo.ano = tempoAtual.ano -1) " +
                                      "              and dadoAnterior.idlocal = local.id" +
                                      "            " +
                                      " left outer join manejo manejoAnterior on manejoAnterior.id = dadoAnterior.id" +
                                      "  ";

                //filtro cultura agrícola
                for (int n = 0; n < arrIdCultura.Length; n++)
                {
                    // An id entry adds an equality on a parameter named by its array index, so ids
                    // at indices 0 and 2 become @idcultura0 and @idcultura2, and index 1 adds no
                    // parameter.
                    if (arrIdCultura[n].HasValue)
                    {
                        // Whether to write 'or' or the opening parenthesis depends on the index,
                        // not on what has already been written. Index 0 always opens the
                        // parenthesis, whether it holds an id or a type.
                        if (n > 0)
                        {
                            filtroGeocodigoLocal += " or ";
                        }
                        else
                        {
                            filtroGeocodigoLocal += "  (   ";
                        }

                        filtroGeocodigoLocal += String.Format("   cultura_agricola.id = @idcultura{0} "
                            , n.ToString());

                        sqlcommand.Parameters.Add(String.Format("@idcultura{0}", n.ToString()), SqlDbType.UniqueIdentifier).Value = arrIdCultura[n];
                    }
                    else
                    {
                        // A null id uses the type at the same index.
                        if (arrTipoCultura[n] == Util.TipoCultura.Todas)
                        {
                            if (n > 0)
                            {
                                filtroGeocodigoLocal += " or ";
                            }
                            else
                            {
                                filtroGeocodigoLocal += "  (   ";
                            }

                            filtroGeocodigoLocal += "   cultura_agricola.tipo = 'Temporária' or " +
                                                    "   cultura_agricola.tipo = 'Permanente' ";
                            // Todas covers both types, so the loop stops here. Entries after this
                            // index add neither conditions nor parameters, even when they hold
                            // ids.
                            break;
                        }
                        else
                        {
                            if (n > 0)
                            {
                                filtroGeocodigoLocal += " or ";
                            }
                            else
                            {
                                filtroGeocodigoLocal += "  (   ";
                            }

                            // Only Temporaria and Permanente add a condition here. Any other
                            // type leaves the "or" or "(" already written with nothing after it.
                            switch (arrTipoCultura[n])
                            {
                                case Util.TipoCultura.Temporaria:
                                    filtroGeocodigoLocal +=
                                        "   cultura_agricola.tipo = 'Temporária' ";
                                    break;
                                case Util.TipoCultura.Permanente:
                                    filtroGeocodigoLocal +=
                                        "   cultura_agricola.tipo = 'Permanente' ";
                                    break;
                            }
                        }

                    }
                }
                if (filtroGeocodigoLocal != string.Empty)//o parente de fechamento do filtro é opcional
                {
                    // Worked example: ids [G, null] with types [any, Todas] give '(
                    // cultura_agricola.id = @idcultura0 or cultura_agricola.tipo = 'Temporária' or
                    // cultura_agricola.tipo = 'Permanente' ) and ', followed by the place
                    // condition. An empty arrIdCultura writes nothing, so the where clause is the
                    // place condition alone.
                    filtroGeocodigoLocal += "  ) and ";
                }
                //filtro local
                switch (escalaAgrupamento)
                {
                    // The place condition always follows any crop group, so the crop alternatives
                    // are ORed inside the parentheses and the place is ANDed with all of them.
                    case Util.EscalaLocal.Regiao:
                        filtroGeocodigoLocal += " local.nome_regiao = @nomeLocal ";
                        sqlcommand.Parameters.Add("@nomeLocal", SqlDbType.VarChar).Value = nomeLocal ?? string.Empty;
                        break;
                    case Util.EscalaLocal.Estado:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_estado = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Mesorregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_mesorregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Microrregiao:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_microrregiao = {0} ", geocodigoLocal.Value);
                        break;
                    case Util.EscalaLocal.Municipio:
                        filtroGeocodigoLocal += string.Format(" local.geocodigo_municipio = {0} ", geocodigoLocal.Value);
                        break;
                }


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_local {1} {2} {3} {4}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectGroupby
                    , selectOrderBy);
                //--------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                return retdt;
            }
            catch (Exception)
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
        /// Report of every monthly climate and water-balance value for the stations listed in
        /// arrIdEstacao, with each station's soil class and cad. It has no place filter and no
        /// grouping.
        /// </summary>
        public DataTable selectClimaRelatorio(Guid?[] arrIdEstacao)
        {
            try
            {
                //inicialização
                retdt = new DataTable("clima");
                sqlcommand = new SqlCommand();
                sqlda = new SqlDataAdapter(sqlcommand);

                string selectCampoEscala = string.Empty;
                string joinTabelaEscala = string.Empty;
                string filtroGeocodigoLocal = string.Empty;

                string selectParcial = " where ";

                string selectGroupby = string.Empty;
                string selectOrderBy = string.Empty;

                // Fill opens the connection when it is closed and closes it again afterwards, so
                // this method, like the other adapter-based ones, does not require an open
                // connection beforehand.
                sqlcommand.Connection = _persistencia.SqlConnection;


                //select campos
                string selectCampos = " " +
                                      "   tempo.mes as mes" +
                                      "   ,tempo.indice_mes " +
                                      "   ,estacao.nome as nomeestacao" +
                                      "   ,estacao.altitude as altitudeestacao" +
                                      "   ,tipo_solo.classe as classesolo" +
                                      "   ,tipo_solo.cad as cad" +
                                      "   ,temperatura.temp" +
                                      "   ,precipitacao.prec" +
                                      "   ,evapotranspiracao_potencial.etp" +
                                      "   ,balanco_hidrico.arm" +
                                      "   ,balanco_hidrico.etr" +
                                      "   ,(balanco_hidrico.def * -1) as def" +
                                      "   ,balanco_hidrico.exc" +
                                      "   ,iif(balanco_hidrico.alt >=0, balanco_hidrico.alt,0) as rep" +
                                      "   ,iif(balanco_hidrico.alt < 0, balanco_hidrico.alt,0) as ret " +
                                      " ";


                // Rows are sorted by station name and then month index, so two stations that share
                // a name have their months interleaved.
                selectOrderBy = " order by estacao.nome asc, tempo.indice_mes asc ";

                //inner joins
                string selectInnerJoin = " " +
                                         "   inner join estacao on estacao.id = dado_estacao.idestacao " +
                                         "  " +
                                         " inner join local on local.id = estacao.idlocal " +
                                         "  " +
                                         " inner join tipo_solo on tipo_solo.id = estacao.idtiposolo " +
                                         "  " +
                                         " inner join tempo on tempo.id = dado_estacao.idtempo " +
                                         "   " +
                                         " inner join temperatura on temperatura.id = dado_estacao.id " +
                                         "   " +
                                         " inner join precipitacao on precipitacao.id = dado_estacao.id " +
                                         "   " +
                                         " inner join evapotranspiracao_potencial on evapotranspiracao_potencial.id = dado_estacao.id " +
                                         "   " +
                                         " inner join balanco_hidrico on balanco_hidrico.id = dado_estacao.id " +
                                         "   " +
                                         " ";

                //filtro estação
                for (int i = 0; i < arrIdEstacao.Length; i++)
                {
                    // 'or' is written only once the filter already has text, so leading null
                    // entries make no difference: [null, G1, G2] gives '( estacao.id = @idestacao1
                    // or estacao.id = @idestacao2 )'.
                    if (arrIdEstacao[i].HasValue)
                    {
                        if (filtroGeocodigoLocal != string.Empty)
                        {
                            filtroGeocodigoLocal += " or ";
                        }
                        else
                        {
                            filtroGeocodigoLocal += "  (   ";
                        }

                        filtroGeocodigoLocal += String.Format("   estacao.id = @idestacao{0} "
                            , i.ToString());

                        // Parameter names carry the array index, so skipped null entries leave
                        // gaps in the numbering, and every name stays unique within the command.
                        sqlcommand.Parameters.Add(String.Format("@idestacao{0}", i.ToString()), SqlDbType.UniqueIdentifier).Value = arrIdEstacao[i];
                    }
                }
                // The first non-null entry opens the parenthesis, and it is closed only if some
                // entry was set. With no station set, the where goes too and every station comes.
                if (filtroGeocodigoLocal != string.Empty)//o parente de fechamento do filtro é opcional, mas se tiver filtros para fecha-lo
                {
                    filtroGeocodigoLocal += " ) ";
                }
                else
                {
                    selectParcial = string.Empty;
                }


                //------SQL------

                sqlcommand.CommandText +=
                    string.Format(" select {0} from dado_estacao {1} {2} {3}"
                    , selectCampos
                    , selectInnerJoin
                    , selectParcial + filtroGeocodigoLocal
                    , selectOrderBy);
                //--------------------

                //executa o preenchimento do datatable com o retorno da consulta
                sqlda.Fill(retdt);


                //define os dados de retorno
                return retdt;
            }
            catch (Exception)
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

    }//classes
}//namespace

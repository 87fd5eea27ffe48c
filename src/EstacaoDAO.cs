/*
 * Finds weather stations in SQL Server by place and, optionally, by conditions on their monthly
 * climate values, and lists the stations of a single place. The large overload assembles one
 * select from separate strings for columns, joins, where, group by and having, then renames the
 * result columns to display labels. The small overload builds an or-group of station ids plus a
 * place test. Both fill a DataTable through an adapter on the connection from the Persistencia
 * given to the constructor, and dispose command, adapter and table in finally. The per-call fields
 * are shared, so calls on one instance must not overlap.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using PERSISTENCIA;
using Utilitarios;

namespace DAO
{
    /// <summary>
    /// The three per-call fields are replaced on every query, while the Persistencia field stays
    /// fixed from construction.
    /// </summary>
    public class EstacaoDAO
    {
        #region Declarations

            /// <summary>
            /// Supplies the SqlConnection for both queries; it is stored as given and never
            /// replaced.
            /// </summary>
            private Persistencia _persistencia;
            /// <summary>
            /// Working objects of the current call; each query assigns new ones and its finally
            /// block disposes them.
            /// </summary>
            private DataTable retdt;
            private SqlCommand sqlcommand;
            private SqlDataAdapter sqlda;

        #endregion

        #region Construtor

            /// <summary>
            /// Only keeps the passed Persistencia; no connection is opened here, since Fill opens a
            /// closed connection itself.
            /// </summary>
            public EstacaoDAO(ref Persistencia persistencia)
            {
                this._persistencia = persistencia;
            }

        #endregion

        #region dml's

            /// <summary>
            /// Returns station columns plus place names and geocodes. Places come from
            /// arrGeocodigoLocal, or from arrNomeLocal when the scale is Regiao. Each climate
            /// variable has a filter string and a sampling mode. The filter text is a SQL
            /// comparison placed after the column or aggregate, such as &gt; 20, and string.Empty
            /// means no condition on that variable. Nenhum tests each monthly row in where; Media
            /// and Soma test the average or sum per station in having. The period bounds apply only
            /// when some climate filter is present.
            /// </summary>
            public DataTable selectEstacao(int[] arrGeocodigoLocal, string[] arrNomeLocal, Util.EscalaLocal escalaAgrupamento,
                int periodoInicio, int periodoFim,
                Util.Amostragem amostragemClimaTemp, Util.Amostragem amostragemClimaPrec, Util.Amostragem amostragemClimaEtp,
                Util.Amostragem amostragemClimaArm, Util.Amostragem amostragemClimaEtr, Util.Amostragem amostragemClimaAlt,
                Util.Amostragem amostragemClimaDef, Util.Amostragem amostragemClimaExc,
                string filtroClimaTemp, string filtroClimaPrec, string filtroClimaEtp,
                string filtroClimaArm, string filtroClimaEtr, string filtroClimaAlt,
                string filtroClimaDef, string filtroClimaExc)
            {
                try
                {
                    this.retdt = new DataTable("Estação");
                    this.sqlcommand = new SqlCommand();
                    this.sqlda = new SqlDataAdapter(sqlcommand);

                    // Select list; it is also reused verbatim as the group by list when any Media
                    // or Soma filter is present, so every selected column is grouped and each
                    // station yields one row.
                    string camposSql = string.Empty;
                    // Joins appended after from estacao; the climate joins are added only when a
                    // filter string is given.
                    string fromSql = string.Empty;
                    // filtroSql starts as the exact text " where ". Later steps compare against it
                    // to decide whether an and is needed, and it is cleared at the end if nothing
                    // was added.
                    string filtroSql = " where ";
                    // havingSql and groupBySql stay empty unless a Media or Soma filter is given,
                    // and then add nothing to the final text.
                    string havingSql = string.Empty;
                    string groupBySql = string.Empty;

                    this.sqlcommand.Connection = _persistencia.SqlConnection;
                    this.sqlcommand.Connection = _persistencia.SqlConnection;

                    //Campos para a query
                    camposSql +=
                    @"   estacao.id
                        ,estacao.nome
                        ,estacao.altitude
                        ,local.nome_municipio
                        ,local.nome_estado
                        ,local.nome_microrregiao
                        ,local.nome_mesorregiao
                        ,local.nome_regiao
                        ,local.geocodigo_municipio
                        ,local.geocodigo_microrregiao
                        ,local.geocodigo_mesorregiao
                        ,local.geocodigo_estado
                    ";

                    //Tabelas para a query
                    fromSql +=
                    @" inner join local on local.id = estacao.idlocal  ";
                    
                    //Filtro de geocodigo de local selecionados para a query
                    int geocodigo_local_count = 0;
                    // The number of place terms follows the array that matches the scale. A null
                    // or empty array leaves the count at zero, and no place filter is written.
                    if (escalaAgrupamento != Util.EscalaLocal.Regiao && arrGeocodigoLocal != null && arrGeocodigoLocal.Length > 0)
                    {
                        geocodigo_local_count = arrGeocodigoLocal.Length;
                    }
                    else if (escalaAgrupamento == Util.EscalaLocal.Regiao && arrNomeLocal != null && arrNomeLocal.Length > 0)
                    {
                        geocodigo_local_count = arrNomeLocal.Length;
                    }
                    // Each index adds one equality to an or-group. For Regiao only arrNomeLocal is
                    // indexed; for the other scales only arrGeocodigoLocal is indexed.
                    for (int i = 0; i < geocodigo_local_count; i++)
                    {
                        // Index 0 opens the parenthesis, and the last index closes it below.
                        // Example with Estado and {35, 41}: ( geocodigo_estado = 35 or
                        // geocodigo_estado = 41 ).
                        if (i > 0) filtroSql += " or "; else filtroSql += " (";

                        switch (escalaAgrupamento)
                        {
                            case Util.EscalaLocal.Regiao:
                                filtroSql += string.Format(
                                @" nome_regiao = @nomeLocal{0} ",
                                new object[] {
                                    i.ToString()
                                });
                                // Region names are bound as varchar parameters named by index; a
                                // null name is sent as an empty string.
                                this.sqlcommand.Parameters.Add(string.Format("@nomeLocal{0}", i.ToString()), SqlDbType.VarChar).Value = arrNomeLocal[i] ?? string.Empty;
                                break;
                            case Util.EscalaLocal.Estado:
                                // Geocodes are formatted into the SQL text as integers, with no
                                // parameter.
                                filtroSql += string.Format(
                                @" geocodigo_estado = {0} ",
                                new object[] {
                                    arrGeocodigoLocal[i]
                                });
                                break;
                            case Util.EscalaLocal.Mesorregiao:
                                filtroSql += string.Format(
                                @" geocodigo_mesorregiao = {0} ",
                                new object[] {
                                    arrGeocodigoLocal[i]
                                });
                                break;
                            case Util.EscalaLocal.Microrregiao:
                                filtroSql += string.Format(
                                @" geocodigo_microrregiao = {0} ",
                                new object[] {
                                    arrGeocodigoLocal[i]
                                });
                                break;
                            case Util.EscalaLocal.Municipio:
                                filtroSql += string.Format(
                                @" geocodigo_municipio = {0} ",
                                new object[] {
                                    arrGeocodigoLocal[i]
                                });
                                break;
                            default:
                                break;
                        }
                        
                        if (i == geocodigo_local_count-1) filtroSql += " )";
                    }

                    //Filtros de clima no parâmetro da query
                    if (filtroClimaAlt != string.Empty ||
                        filtroClimaArm != string.Empty ||
                        filtroClimaDef != string.Empty ||
                        filtroClimaEtp != string.Empty ||
                        filtroClimaEtr != string.Empty ||
                        filtroClimaExc != string.Empty ||
                        filtroClimaPrec != string.Empty || 
                        filtroClimaTemp != string.Empty
                        )
                    {
                        //Tabelas para a query
                        fromSql +=
                        @" inner join dado_estacao on dado_estacao.idestacao = estacao.id
                        inner join tempo on tempo.id = dado_estacao.idtempo
                        inner join temperatura on temperatura.id = dado_estacao.id
                        inner join precipitacao on precipitacao.id = dado_estacao.id  
                        inner join evapotranspiracao_potencial on evapotranspiracao_potencial.id = dado_estacao.id
                        inner join balanco_hidrico on balanco_hidrico.id = dado_estacao.id
                        ";

                        //Parametro de filtro alteração no armazenamento
                        if (filtroClimaAlt != string.Empty)
                        {
                            // Nenhum puts the comparison in where, so it filters individual
                            // monthly rows, and those rows also limit what later avg or sum terms
                            // see. Media and Soma put avg or sum in having and turn on group by.
                            // The first aggregate filter turns it on and later ones keep it.
                            switch (amostragemClimaAlt)
                            {
                                case Util.Amostragem.Nenhum:
                                    if (filtroSql != " where ") filtroSql += " and ";
                                    filtroSql +=
                                    string.Format(
                                    @" balanco_hidrico.alt {0} ",
                                        new object[] { filtroClimaAlt });
                                    break;
                                case Util.Amostragem.Media:
                                    // group by is set once from camposSql; later aggregate blocks
                                    // see it non-empty and leave it.
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    // The first having term gets the keyword and later ones are
                                    // joined with and. Example: Media on alt with "> 10", then
                                    // Soma on arm with "< 50", gives having
                                    // avg(cast(balanco_hidrico.alt as numeric(38,2))) > 10 and
                                    // sum(cast(balanco_hidrico.arm as numeric(38,2))) < 50.
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";
                            
                                    // The cast makes avg and sum compute in numeric(38,2) whatever
                                    // the stored type, so an integer column is not averaged with
                                    // integer arithmetic.
                                    havingSql +=
                                    string.Format(
                                    @" avg(cast(balanco_hidrico.alt as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaAlt });
                                    break;
                                case Util.Amostragem.Soma:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" sum(cast(balanco_hidrico.alt as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaAlt });
                                    break;
                                // Any other sampling value adds nothing, so the filter string for
                                // that variable is ignored.
                                default:
                                    break;
                            }
                        }
                        //Parâmetro de filtro armazenamento
                        if (filtroClimaArm != string.Empty)
                        {
                            // The blocks run in the fixed order alt, arm, etr, def, exc, temp,
                            // prec, etp, which sets the order of the terms in where and in having.
                            switch (amostragemClimaArm)
                            {
                                case Util.Amostragem.Nenhum:
                                    if (filtroSql != " where ") filtroSql += " and ";
                                    filtroSql +=
                                    string.Format(
                                    @" balanco_hidrico.arm {0} ",
                                        new object[] { filtroClimaArm });
                                    break;
                                case Util.Amostragem.Media:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" avg(cast(balanco_hidrico.arm as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaArm });
                                    break;
                                case Util.Amostragem.Soma:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" sum(cast(balanco_hidrico.arm as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaArm });
                                    break;
                                default:
                                    break;
                            }
                        }
                        //Parâmetro de filtro evapotranspiração real
                        if (filtroClimaEtr != string.Empty)
                        {
                            // Each block reads only its own filter and sampling pair; the blocks
                            // share only the where, group by and having strings they append to.
                            switch (amostragemClimaEtr)
                            {
                                case Util.Amostragem.Nenhum:
                                    if (filtroSql != " where ") filtroSql += " and ";
                                    filtroSql +=
                                    string.Format(
                                    @" balanco_hidrico.etr {0} ",
                                        new object[] { filtroClimaEtr });
                                    break;
                                case Util.Amostragem.Media:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" avg(cast(balanco_hidrico.etr as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaEtr });
                                    break;
                                case Util.Amostragem.Soma:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" sum(cast(balanco_hidrico.etr as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaEtr });
                                    break;
                                default:
                                    break;
                            }
                        }
                        //Parâmetro de filtro défict
                        if (filtroClimaDef != string.Empty)
                        {
                            switch (amostragemClimaDef)
                            {
                                case Util.Amostragem.Nenhum:
                                    if (filtroSql != " where ") filtroSql += " and ";
                                    filtroSql +=
                                    string.Format(
                                    @" balanco_hidrico.def {0} ",
                                        new object[] { filtroClimaDef });
                                    break;
                                case Util.Amostragem.Media:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" avg(cast(balanco_hidrico.def as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaDef });
                                    break;
                                case Util.Amostragem.Soma:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" sum(cast(balanco_hidrico.def as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaDef });
                                    break;
                                default:
                                    break;
                            }
                        }
                        //Parâmetro de filtro excedente
                        if (filtroClimaExc != string.Empty)
                        {
                            switch (amostragemClimaExc)
                            {
                                case Util.Amostragem.Nenhum:
                                    if (filtroSql != " where ") filtroSql += " and ";
                                    filtroSql +=
                                    string.Format(
                                    @" balanco_hidrico.exc {0} ",
                                        new object[] { filtroClimaExc });
                                    break;
                                case Util.Amostragem.Media:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" avg(cast(balanco_hidrico.exc as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaExc });
                                    break;
                                case Util.Amostragem.Soma:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" sum(cast(balanco_hidrico.exc as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaExc });
                                    break;
                                default:
                                    break;
                            }
                        }
                        //Parâmetro de filtro temperatura
                        if (filtroClimaTemp != string.Empty)
                        {
                            // Temperature is read from temperatura.temp. Example: Media with ">=
                            // 22" keeps stations whose average over the matched monthly rows is at
                            // least 22.
                            switch (amostragemClimaTemp)
                            {
                                case Util.Amostragem.Nenhum:
                                    if (filtroSql != " where ") filtroSql += " and ";
                                    filtroSql +=
                                    string.Format(
                                    @" temperatura.temp {0} ",
                                        new object[] { filtroClimaTemp });
                                    break;
                                case Util.Amostragem.Media:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" avg(cast(temperatura.temp as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaTemp });
                                    break;
                                case Util.Amostragem.Soma:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" sum(cast(temperatura.temp as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaTemp });
                                    break;
                                default:
                                    break;
                            }
                        }
                        //Parâmetro de filtro precipitação
                        if (filtroClimaPrec != string.Empty)
                        {
                            // Precipitation is read from precipitacao.prec. Example: Soma with ">
                            // 1200" keeps stations whose monthly values add up to more than 1200
                            // over the matched rows.
                            switch (amostragemClimaPrec)
                            {
                                case Util.Amostragem.Nenhum:
                                    if (filtroSql != " where ") filtroSql += " and ";
                                    filtroSql +=
                                    string.Format(
                                    @" precipitacao.prec {0} ",
                                        new object[] { filtroClimaPrec });
                                    break;
                                case Util.Amostragem.Media:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" avg(cast(precipitacao.prec as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaPrec });
                                    break;
                                case Util.Amostragem.Soma:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" sum(cast(precipitacao.prec as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaPrec });
                                    break;
                                default:
                                    break;
                            }
                        }
                        //Parâmetro de filtro evapotranspiração potencial
                        if (filtroClimaEtp != string.Empty)
                        {
                            // Potential evapotranspiration comes last, so its terms end the where
                            // or having text.
                            switch (amostragemClimaEtp)
                            {
                                case Util.Amostragem.Nenhum:
                                    if (filtroSql != " where ") filtroSql += " and ";
                                    filtroSql +=
                                    string.Format(
                                    @" evapotranspiracao_potencial.etp {0} ",
                                        new object[] { filtroClimaEtp });
                                    break;
                                case Util.Amostragem.Media:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" avg(cast(evapotranspiracao_potencial.etp as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaEtp });
                                    break;
                                case Util.Amostragem.Soma:
                                    if (groupBySql == string.Empty) groupBySql = " group by " + camposSql;
                                    if (havingSql != string.Empty) havingSql += " and "; else havingSql = " having ";

                                    havingSql +=
                                    string.Format(
                                    @" sum(cast(evapotranspiracao_potencial.etp as numeric(38,2))) {0} ",
                                        new object[] { filtroClimaEtp });
                                    break;
                                default:
                                    break;
                            }
                        }

                        //Filtro do intervalo de tempo da query
                        if (filtroSql != " where ") filtroSql += " and ";
                        // The period test sits only inside this branch, so periodoInicio and
                        // periodoFim have no effect without a climate filter. between is inclusive
                        // at both ends, and because the test is in where, it also limits which
                        // months feed avg and sum.
                        filtroSql += " tempo.indice_mes between @tempoInicio and @tempoFim ";
                    }

                    // Clears the keyword when no place or climate test was added, so the query
                    // then has no where at all.
                    if (filtroSql == " where ") filtroSql = string.Empty;

                    // The clause order is fixed: select, from estacao, joins, where, group by,
                    // having, then ordering by name, altitude and id. A new SqlCommand starts with
                    // empty text, so += yields just this statement.
                    this.sqlcommand.CommandText += string.Format(
                    @" select {0} from estacao {1} {2} {3} {4} order by estacao.nome asc, estacao.altitude asc, estacao.id",
                        new object[] { camposSql, fromSql, filtroSql, groupBySql, havingSql });

                    // Both period parameters are added on every call, whether or not the text
                    // contains their placeholders.
                    this.sqlcommand.Parameters.Add("@tempoInicio", SqlDbType.Int).Value = periodoInicio;
                    this.sqlcommand.Parameters.Add("@tempoFim", SqlDbType.Int).Value = periodoFim;

                    // Fill runs the assembled text; a malformed filter string surfaces here as an
                    // exception, which the catch below rethrows.
                    this.sqlda.Fill(this.retdt);

                    if (this.retdt.Columns.Contains("ano"))
                    {
                        this.retdt.Columns["ano"].ColumnName = "Ano";
                    }

                    // Renames are guarded by Contains, so a name not in the result is skipped. The
                    // labels, with the newline before the unit, become the column names callers
                    // see. Columns not renamed here, such as id and the geocodes, keep their
                    // database names.
                    if (this.retdt.Columns.Contains("nome"))
                    {
                        this.retdt.Columns["nome"].ColumnName = "Estação";
                    }
                    
                    if (this.retdt.Columns.Contains("altitude"))
                    {
                        this.retdt.Columns["altitude"].ColumnName = "Altitude\n(metros)";
                    }
                        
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

                    if (this.retdt.Columns.Contains("area_municipio"))
                    {
                        this.retdt.Columns["area_municipio"].ColumnName = "Área\nMunicípio (hectare)";
                    }
                    if (this.retdt.Columns.Contains("area_microrregiao"))
                    {
                        this.retdt.Columns["area_microrregiao"].ColumnName = "Área\nMicrorregião (hectare)";
                    }
                    if (this.retdt.Columns.Contains("area_mesorregiao"))
                    {
                        this.retdt.Columns["area_mesorregiao"].ColumnName = "Área\nMesorregião (hectare)";
                    }
                    if (this.retdt.Columns.Contains("area_estado"))
                    {
                        this.retdt.Columns["area_estado"].ColumnName = "Área\nEstado (hectare)";
                    }
                    if (this.retdt.Columns.Contains("area_regiao"))
                    {
                        this.retdt.Columns["area_regiao"].ColumnName = "Área\nRegião (hectare)";
                    }

                    // The renamed table is returned; the finally block still runs afterwards.
                    return this.retdt;
                }
                catch (Exception)
	            {
                    // Rethrows unchanged, keeping the original stack trace.
                    throw;
	            }
                finally
                {
                    // Runs on success and on failure; the null checks matter only before the
                    // fields have ever been assigned.
                    if (this.sqlcommand != null) this.sqlcommand.Dispose();
                    if (this.sqlda != null) this.sqlda.Dispose();
                    if (this.retdt != null) this.retdt.Dispose();
                }
            }

            /// <summary>
            /// Returns name and altitude of the stations in one place, optionally narrowed to given
            /// ids. Null entries in arrIdEstacao are skipped; the rest form an or-group joined with
            /// and to the place test.
            /// </summary>
            public DataTable selectEstacao(Guid?[] arrIdEstacao, int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento)
            {
                try
                {
                    this.retdt = new DataTable("Estações meteorológicas");
                    this.sqlcommand = new SqlCommand();
                    this.sqlda = new SqlDataAdapter(sqlcommand);

                    this.sqlcommand.Connection = _persistencia.SqlConnection;

                    string filtroSql = string.Empty;

                    // Only name and altitude are selected, with no id or place columns.
                    this.sqlcommand.CommandText =
                    @"   select
                                estacao.nome
                               ,estacao.altitude
                        from estacao
                        ";
                    this.sqlcommand.CommandText +=
                    @"   inner join local on local.id = estacao.idlocal  
                        ";

                    //Filtro de id de estação
                    for (int i = 0; i < arrIdEstacao.Length; i++)
                    {
                        // Null entries add nothing, so a position can be left empty without
                        // affecting the rest.
                        if (arrIdEstacao[i] != null)
                        {
                            // The separator depends on whether filtroSql already has text, not on
                            // the index, so leading nulls do not break the group. Example: {null,
                            // g1, g2} gives ( estacao.id = @idEstacao1 or estacao.id = @idEstacao2
                            // ) and .
                            if (filtroSql != string.Empty) filtroSql += " or ";
                            else filtroSql += "  (   ";
                            filtroSql += string.Format(
                                @"   estacao.id = @idEstacao{0} ",
                                new object[] { i.ToString() }
                            );

                            // The parameter name carries the array index, matching the placeholder
                            // written just above.
                            this.sqlcommand.Parameters.Add(string.Format("@idEstacao{0}", i.ToString()), SqlDbType.UniqueIdentifier).Value = arrIdEstacao[i];
                        }
                    }
                    // Closes the id group and adds and, so the place test below is always required
                    // alongside it.
                    if (filtroSql != string.Empty) filtroSql += ") and ";

                    // Every scale binds @gclocal as int from geocodigoLocal except Regiao, which
                    // compares nome_regiao with @nomelocal bound from nomeLocal.
                    switch (escalaAgrupamento)
                    {
                        case Util.EscalaLocal.Municipio:
                            filtroSql +=
                            @"   geocodigo_municipio = @gclocal ";

                            this.sqlcommand.Parameters.Add("@gclocal", SqlDbType.Int).Value = geocodigoLocal;
                            break;
                        case Util.EscalaLocal.Microrregiao:
                            filtroSql +=
                            @"   geocodigo_microrregiao = @gclocal ";

                            this.sqlcommand.Parameters.Add("@gclocal", SqlDbType.Int).Value = geocodigoLocal;
                            break;
                        case Util.EscalaLocal.Mesorregiao:
                            filtroSql +=
                            @"   geocodigo_mesorregiao = @gclocal ";

                            this.sqlcommand.Parameters.Add("@gclocal", SqlDbType.Int).Value = geocodigoLocal;
                            break;
                        case Util.EscalaLocal.Estado:
                            filtroSql +=
                            @"   geocodigo_estado = @gclocal ";

                            this.sqlcommand.Parameters.Add("@gclocal", SqlDbType.Int).Value = geocodigoLocal;
                            break;
                        case Util.EscalaLocal.Regiao:
                            filtroSql +=
                            @"   nome_regiao = @nomelocal ";

                            this.sqlcommand.Parameters.Add("@nomelocal", SqlDbType.VarChar).Value = nomeLocal;
                            break;
                        default:
                            break;
                    }

                    // The assembled filter follows where directly, and estacao.nome is the only
                    // sort key.
                    this.sqlcommand.CommandText += string.Format(
                    @"   where {0} 
                        order by
                               estacao.nome asc   
                    ", new object[] { filtroSql });

                    // No columns are renamed here, so callers see nome and altitude as stored.
                    this.sqlda.Fill(this.retdt);

                    return this.retdt;
                }
                catch (Exception)
	            {
                    throw;
	            }
                finally
                {
                    if (this.sqlcommand != null) this.sqlcommand.Dispose();
                    if (this.sqlda != null) this.sqlda.Dispose();
                    if (this.retdt != null) this.retdt.Dispose();
                }
            }

        #endregion
    }
}

/*
 * Reads the monthly climate series of one weather station from SQL Server and returns it as a
 * DataTable whose columns carry display labels. The connection comes from the Persistencia object
 * given to the constructor. Each call builds a new command and adapter in instance fields, fills
 * the table, renames its columns and disposes these objects in its finally block.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using PERSISTENCIA;
using Utilitarios;

namespace DAO
{
    public class ClimaDAO
    {
        #region Declarations

            /// <summary>
            /// Source of the SqlConnection used by the query; it is set once at construction.
            /// </summary>
            private Persistencia _persistencia;
            /// <summary>
            /// retdt, sqlcommand and sqlda are overwritten on every call, so calls on one instance
            /// must not overlap.
            /// </summary>
            private DataTable retdt;
            private SqlCommand sqlcommand;
            private SqlDataAdapter sqlda;

        #endregion

        #region Construtor

            public ClimaDAO(ref Persistencia persistencia)
            {
                this._persistencia = persistencia;
            }

        #endregion

        #region dml's

            /// <summary>
            /// Returns one row per dado_estacao row of the given station, with temperature,
            /// precipitation, potential evapotranspiration and the water-balance values joined on
            /// the shared id, in indice_mes order. A station with no data yields an empty table
            /// that still has the columns.
            /// </summary>
            public DataTable selectClima(Guid idEstacao)
            {
                try
                {
                    this.retdt = new DataTable("Clima");
                    this.sqlcommand = new SqlCommand();
                        // CommandTimeout is in seconds, so the query may run up to 100 seconds
                        // before SqlClient aborts it.
                        this.sqlcommand.CommandTimeout = 100;
                    this.sqlda = new SqlDataAdapter(sqlcommand);

                    this.sqlcommand.Connection = _persistencia.SqlConnection;

                    this.sqlcommand.Connection = this._persistencia.SqlConnection;
                    // Every detail table joins on dado_estacao.id, so a row missing from any one
                    // of them drops that month from the result.
                    this.sqlcommand.CommandText =
                    @" select
                    dado_estacao.id
                    ,tempo.mes
                    ,temperatura.temp
                    ,precipitacao.prec
                    ,evapotranspiracao_potencial.etp
                    ,balanco_hidrico.arm
                    ,balanco_hidrico.alt
                    ,balanco_hidrico.etr
                    ,balanco_hidrico.def
                    ,balanco_hidrico.exc
                    from dado_estacao
                    inner join estacao on estacao.id = dado_estacao.idestacao
                    inner join tempo on tempo.id = dado_estacao.idtempo
                    inner join temperatura on temperatura.id = dado_estacao.id
                    inner join precipitacao on precipitacao.id = dado_estacao.id
                    inner join evapotranspiracao_potencial on evapotranspiracao_potencial.id = dado_estacao.id
                    inner join balanco_hidrico on balanco_hidrico.id = dado_estacao.id
                    where estacao.id = @idestacao
                    order by indice_mes asc";

                    // The station id is bound as a typed uniqueidentifier parameter, not written
                    // into the SQL text.
                    this.sqlcommand.Parameters.Add("@idestacao", SqlDbType.UniqueIdentifier).Value = idEstacao;

                    // Fill opens the connection if it is closed and restores its state afterward;
                    // the column names come from the select list.
                    this.sqlda.Fill(this.retdt);

                    // Each rename is guarded by Contains, so a column missing from the select is
                    // skipped instead of throwing.
                    if (this.retdt.Columns.Contains("mes"))
                    {
                        this.retdt.Columns["mes"].ColumnName = "Mês";
                    }

                    if (this.retdt.Columns.Contains("temp"))
                    {
                        this.retdt.Columns["temp"].ColumnName = "Temperatura média\n(ºC)";
                    }

                    if (this.retdt.Columns.Contains("prec"))
                    {
                        this.retdt.Columns["prec"].ColumnName = "Precipitação\n(milímetro)";
                    }

                    if (this.retdt.Columns.Contains("etp"))
                    {
                        this.retdt.Columns["etp"].ColumnName = "Evapotranspiração potencial\n(milímetro)";
                    }

                    if (this.retdt.Columns.Contains("arm"))
                    {
                        this.retdt.Columns["arm"].ColumnName = "Armazenamento de água\n(milímetro)";
                    }

                    if (this.retdt.Columns.Contains("alt"))
                    {
                        this.retdt.Columns["alt"].ColumnName = "Alteração no armazenamento\n(milímetro)";
                    }

                    if (this.retdt.Columns.Contains("etr"))
                    {
                        this.retdt.Columns["etr"].ColumnName = "Evapotranspiração real\n(milímetro)";
                    }

                    if (this.retdt.Columns.Contains("def"))
                    {
                        this.retdt.Columns["def"].ColumnName = "Défict hídrico\n(milímetro)";
                    }

                    if (this.retdt.Columns.Contains("exc"))
                    {
                        this.retdt.Columns["exc"].ColumnName = "Excedente hídrico\n(milímetro)";
                    }

                    return this.retdt;

                }
                catch (Exception)
	            {
                    // Rethrows unchanged, keeping the original stack trace.
                    throw;
	            }
                finally
                {
                    // Runs after the return value is taken or after an exception; the null checks
                    // matter only before the fields have ever been assigned.
                    if (this.sqlcommand != null) this.sqlcommand.Dispose();
                    if (this.sqlda != null) this.sqlda.Dispose();
                    if (this.retdt != null) this.retdt.Dispose();
                }
            }

        #endregion
    }
}

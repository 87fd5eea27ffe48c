/*
 * Reads year or month lists from the tempo table for selection controls. Each method builds a
 * fixed query, optionally adds a lower bound, and then appends the order by. Like the production
 * DAO, it holds its command, adapter and table in fields that each call recreates and disposes.
 */
using System;
using System.Linq;

namespace DAO
{
    public class TempoDAO
    {
        /// <summary>
        /// Shared connection holder; its `SqlConnection` runs every query in this class.
        /// </summary>
        private PERSISTENCIA.Persistencia _persistencia;
        /// <summary>
        /// The three fields below are rebuilt by every method, so one instance should serve one
        /// call at a time.
        /// </summary>
        private System.Data.DataTable retdt;
        private System.Data.SqlClient.SqlCommand sqlcommand;
        private System.Data.SqlClient.SqlDataAdapter sqlda;

        public TempoDAO(ref PERSISTENCIA.Persistencia persistencia)
        {
            _persistencia = persistencia;
        }
        /// <summary>
        /// Returns every annual row, or only those from `anoInicial` on when it has a value. The
        /// year is selected twice; the adapter keeps the first column as "ano" and names the
        /// duplicate "ano1".
        /// </summary>
        public System.Data.DataTable selectAnoProducao(int? anoInicial)
        {
            try
            {
                retdt = new System.Data.DataTable("Tempo");                
                sqlcommand = new System.Data.SqlClient.SqlCommand();
                sqlda = new System.Data.SqlClient.SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;

                sqlcommand.CommandText =
                    "   select " +
                    "                     tempo.ano " +
                    "       ,tempo.ano " +
                    "    from tempo " +
                    "    where " +
                    "                     tipo= 'Anual' ";

                // The optional bound is appended before the order by, which must stay last in the
                // statement.
                if (anoInicial.HasValue)
                {
                    sqlcommand.CommandText +=
                        "   and " +
                        "                     tempo.ano >= @ano ";

                    sqlcommand.Parameters.Add("@ano", System.Data.SqlDbType.Int).Value = anoInicial.Value;
                }

                sqlcommand.CommandText +=
                    "   order by " +
                    "              tempo.ano ";
                sqlda.Fill(retdt);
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
        /// Both lower bounds apply together, so the effective start is the larger one. With
        /// `anoInicial` 1995 the list still starts at 2000; with 2005 it starts at 2005.
        /// </summary>
        public System.Data.DataTable selectAnoManejo(int? anoInicial)
        {
            try
            {
                retdt = new System.Data.DataTable("Tempo");
                sqlcommand = new System.Data.SqlClient.SqlCommand();
                sqlda = new System.Data.SqlClient.SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;

                sqlcommand.CommandText =
                    "   select " +
                    "                     tempo.ano " +
                    "       ,tempo.ano " +
                    "    from tempo " +
                    "    where " +
                    "                     tipo= 'Anual' " +
                    "         and tempo.ano >= 2000 ";

                if (anoInicial.HasValue)
                {
                    sqlcommand.CommandText +=
                        "   and " +
                        "                     tempo.ano >= @ano ";

                    sqlcommand.Parameters.Add("@ano", System.Data.SqlDbType.Int).Value = anoInicial.Value;
                }

                sqlcommand.CommandText +=
                    "   order by " +
                    "              tempo.ano ";
                sqlda.Fill(retdt);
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
        /// Monthly rows return the numeric month index for filtering and ordering, along with the
        /// `mes` column.
        /// </summary>
        public System.Data.DataTable selectMesClima(int? mesInicial)
        {
            try
            {
                retdt = new System.Data.DataTable("Tempo");
                sqlcommand = new System.Data.SqlClient.SqlCommand();
                sqlda = new System.Data.SqlClient.SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;

                sqlcommand.CommandText =
                    "   select " +
                    "                       tempo.indice_mes " +
                    "           ,tempo.mes " +
                    "    from tempo " +
                    "       where " +
                    "                      tipo= 'Mensal' ";

                if (mesInicial.HasValue)
                {
                    sqlcommand.CommandText +=
                        "   and " +
                        "                       tempo.indice_mes >= @mes ";

                    sqlcommand.Parameters.Add("@mes", System.Data.SqlDbType.Int).Value = mesInicial.Value;
                }

                sqlcommand.CommandText +=
                    "   order by " +
                    "                      tempo.indice_mes ";
                sqlda.Fill(retdt);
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
        /// Only the years 2000 and 2010 can be returned. The parentheses keep the "or" inside the
        /// annual condition so that the optional bound applies to both years. With `anoInicial`
        /// 2005 only 2010 remains; with 2011 the table is empty.
        /// </summary>
        public System.Data.DataTable selectAnoIVS(int? anoInicial)
        {
            try
            {
                retdt = new System.Data.DataTable("Tempo");
                sqlcommand = new System.Data.SqlClient.SqlCommand();
                sqlda = new System.Data.SqlClient.SqlDataAdapter(sqlcommand);
                sqlcommand.Connection = _persistencia.SqlConnection;

                sqlcommand.CommandText =
                    "   select " +
                    "                     tempo.ano " +
                    "       ,tempo.ano " +
                    "    from tempo " +
                    "    where " +
                    "                     tipo= 'Anual' " +
                    "         and (ano = 2010 " +
                    "         or ano = 2000) ";
                if (anoInicial.HasValue)
                {
                    sqlcommand.CommandText +=
                        "   and " +
                        "                     tempo.ano >= @ano ";

                    sqlcommand.Parameters.Add("@ano", System.Data.SqlDbType.Int).Value = anoInicial.Value;
                }

                sqlcommand.CommandText +=
                    "   order by " +
                    "              tempo.ano ";
                sqlda.Fill(retdt);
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
    }
}

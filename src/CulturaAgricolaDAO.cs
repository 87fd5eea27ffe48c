/*
 * Lists agricultural crops from SQL Server. One overload returns all crops, or the crops of one
 * type. The other returns the distinct names of crops that have production rows in a given place.
 * Both build the SQL text piece by piece on one command, bind typed parameters where they use
 * placeholders, fill a DataTable through an adapter, and dispose the command, adapter and table in
 * finally. The connection comes from the Persistencia given to the constructor. The per-call
 * fields are shared, so calls on one instance must not overlap.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using PERSISTENCIA;
using Utilitarios;

namespace DAO
{
    public class CulturaAgricolaDAO
    {
        #region Declarations

            /// <summary>
            /// Supplies the SqlConnection for both queries; it is stored once at construction.
            /// </summary>
            private Persistencia _persistencia;
            private DataTable retdt;
            private SqlCommand sqlcommand;
            private SqlDataAdapter sqlda;

        #endregion

        #region Construtor

            public CulturaAgricolaDAO(ref Persistencia persistencia)
            {
                this._persistencia = persistencia;
            }

        #endregion

        #region dml's

            /// <summary>
            /// Returns id and name of crops. Temporaria and Permanente add a where on
            /// cultura_agricola.tipo; any other value, such as Todas, returns every crop. Rows are
            /// ordered by tipo descending, then by name.
            /// </summary>
            public DataTable selectCulturaAgricola(Util.TipoCultura tipoCultura)
            {
                try
                {
                    this.retdt = new DataTable("Cultura Agrícola");
                    this.sqlcommand = new SqlCommand();
                    this.sqlda = new SqlDataAdapter(sqlcommand);

                    this.sqlcommand.Connection = _persistencia.SqlConnection;
                    this.sqlcommand.CommandText =
                    @"   select
                                cultura_agricola.id
                                ,cultura_agricola.nome
                        from cultura_agricola  
                        ";
                    // The where text must be appended before the order by added below, since SQL
                    // needs it in that position.
                    switch (tipoCultura)
                    {
                        case Util.TipoCultura.Temporaria:
                            this.sqlcommand.CommandText +=
                            @"   where
                                     cultura_agricola.tipo = @tipo   
                            ";
                            // Stored tipo values must match these literals exactly, accents
                            // included.
                            this.sqlcommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = "Temporária";
                            break;
                        case Util.TipoCultura.Permanente:
                            this.sqlcommand.CommandText +=
                            @"   where
                                     cultura_agricola.tipo = @tipo   
                            ";
                            this.sqlcommand.Parameters.Add("@tipo", SqlDbType.VarChar).Value = "Permanente";
                            break;
                        default:
                            break;
                    }
                    this.sqlcommand.CommandText +=
                    @"   order by
                              cultura_agricola.tipo desc
                        ,cultura_agricola.nome asc 
                    ";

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

            /// <summary>
            /// Returns the distinct names of crops with production in the chosen place.
            /// arrIdCultura and arrTipoCultura are read in parallel by index: at each position a
            /// non-null id selects that crop, otherwise the type at the same index selects a group
            /// of crops, so arrTipoCultura needs an entry wherever arrIdCultura is null. The place
            /// test uses geocodigoLocal, or nomeLocal for Regiao.
            /// </summary>
            public DataTable selectCulturaAgricola(Guid?[] arrIdCultura, Util.TipoCultura[] arrTipoCultura, int? geocodigoLocal, string nomeLocal, Util.EscalaLocal escalaAgrupamento)
            {
                try
                {
                    this.retdt = new DataTable("Cultura Agrícola");
                    this.sqlcommand = new SqlCommand();
                    this.sqlda = new SqlDataAdapter(sqlcommand);

                    this.sqlcommand.Connection = _persistencia.SqlConnection;

                    string filtroSql = string.Empty;

                    this.sqlcommand.CommandText =
                    @"   select distinct
                               cultura_agricola.nome
                        from cultura_agricola  
                        ";
                    // The joins to producao_agricultura, dado_local and local keep only crops with
                    // at least one production row; distinct removes repeats when a crop has
                    // several such rows.
                    this.sqlcommand.CommandText +=
                    @"   inner join producao_agricultura on producao_agricultura.idcultura = cultura_agricola.id
                        inner join dado_local on dado_local.id = producao_agricultura.id
                        inner join local on local.id = dado_local.idlocal   
                        ";

                    //Filtro do tipo de cultura
                    for (int i = 0; i < arrIdCultura.Length; i++)
                    {
                        // Index 0 opens the parenthesis and each later index prefixes or. For
                        // example, ids at 0 and 1 give ( cultura_agricola.id = @idcultura0 or
                        // cultura_agricola.id = @idcultura1 .
                        if (arrIdCultura[i] != null)
                        {
                            if (i > 0) filtroSql += " or ";
                            else filtroSql += "  (   ";
                            filtroSql += string.Format(
                                @"   cultura_agricola.id = @idcultura{0} ",
                                new object[] { i.ToString() }
                            );

                            // The parameter name carries the array index, so each position gets
                            // its own placeholder.
                            this.sqlcommand.Parameters.Add(string.Format("@idcultura{0}", i.ToString()), SqlDbType.UniqueIdentifier).Value = arrIdCultura[i];
                        }
                        else
                        {
                            // Todas adds both type tests, and the break ends the loop, so entries
                            // after it are not read.
                            if (arrTipoCultura[i] == Util.TipoCultura.Todas)
                            {
                                if (i > 0) filtroSql += " or ";
                                else filtroSql += "  (   ";
                                filtroSql +=
                                @"   cultura_agricola.tipo = 'Temporária' or
                                    cultura_agricola.tipo = 'Permanente' ";

                                break;
                            }
                            else
                            {
                                if (i > 0) filtroSql += " or ";
                                else filtroSql += "  (   ";

                                // Temporaria and Permanente each add one tipo test to the
                                // or-group, written as a literal in the SQL text.
                                switch (arrTipoCultura[i])
                                {
                                    case Util.TipoCultura.Temporaria:
                                        filtroSql +=
                                        @"   cultura_agricola.tipo = 'Temporária' ";
                                        break;
                                    case Util.TipoCultura.Permanente:
                                        filtroSql +=
                                        @"   cultura_agricola.tipo = 'Permanente' ";
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    // Closes the group and joins it to the place test with and; when no entry
                    // added anything, the place test stands alone after where.
                    if (filtroSql != string.Empty) filtroSql += ") and ";

                    // Every scale binds @gclocal as int from geocodigoLocal except Regiao, which
                    // compares nome_regiao with @nomelocal. Example: Estado with 35 adds
                    // geocodigo_estado = @gclocal, with @gclocal set to 35.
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

                    // The assembled filter is inserted right after where, and the names are
                    // ordered alphabetically.
                    this.sqlcommand.CommandText += string.Format(
                    @"   where {0} 
                        order by
                               cultura_agricola.nome asc   
                    ", new object[] { filtroSql });

                    // Fill runs the assembled text; SQL errors surface here as exceptions and are
                    // rethrown by the catch below.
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

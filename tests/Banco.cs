/*
 * Loads the schema and sample data once for the "Banco" test collection and gives tests small
 * helpers for reading DataTables. xUnit builds one Banco before the first test of the collection
 * runs, because ColecaoBanco declares it as the collection fixture. Each TesteBanco subclass then
 * opens its own Persistencia in a field initializer and closes that connection in Dispose. The two
 * SQL files are read from the test output folder, so they must be copied there beside the
 * assembly.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using PERSISTENCIA;
using Xunit;

namespace DAO.Tests
{
    /// <summary>Loads src/schema.sql and the example's sample data once, through the stand-in.</summary>
    public class Banco
    {
        public static readonly string Conexao = Environment.GetEnvironmentVariable("DAO_CONNECTION_STRING")
            ?? "Data Source=127.0.0.1,14330;Initial Catalog=dao;User ID=dao;Password=dao";

        public Banco()
        {
            Persistencia persistencia = new Persistencia(Conexao);
            foreach (string arquivo in new[] { "schema.sql", "dados.sql" })
                Executar(persistencia, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, arquivo)));
            // Only this setup connection is closed here; each test opens its own through
            // TesteBanco.
            persistencia.SqlConnection.Close();
        }

        public static void Executar(Persistencia persistencia, string sql)
        {
            using (SqlCommand comando = new SqlCommand(sql, persistencia.SqlConnection)) comando.ExecuteNonQuery();
        }

        public static object[] Coluna(DataTable tabela, string coluna)
        {
            object[] valores = new object[tabela.Rows.Count];
            // DBNull is turned into null so tests can compare a column with a plain array, such as
            // new object[] { "Cuiabá", "Cuiabá" }.
            for (int i = 0; i < valores.Length; i++) valores[i] = tabela.Rows[i][coluna] is DBNull ? null : tabela.Rows[i][coluna];
            return valores;
        }

        public static double Valor(DataTable tabela, int linha, string coluna)
        {
            return Convert.ToDouble(tabela.Rows[linha][coluna]);
        }

        public static string[] Cabecalhos(DataTable tabela)
        {
            string[] nomes = new string[tabela.Columns.Count];
            for (int i = 0; i < nomes.Length; i++) nomes[i] = tabela.Columns[i].ColumnName;
            return nomes;
        }

        public static double[] Numeros(DataTable tabela, string coluna)
        {
            return Array.ConvertAll(Coluna(tabela, coluna), v => v == null ? double.NaN : Convert.ToDouble(v));
        }
    }

    /// <summary>Each test gets one Persistencia, created as the program creates it, and closes its
    /// connection at the end.</summary>
    [Collection("Banco")]
    public abstract class TesteBanco : IDisposable
    {
        /// <summary>
        /// Being a field initializer, this opens a new connection each time xUnit constructs the
        /// test class, which is once per test.
        /// </summary>
        protected Persistencia persistencia = new Persistencia(Banco.Conexao);

        public void Dispose()
        {
            persistencia.SqlConnection.Close();
        }
    }

    /// <summary>
    /// The name must match the [Collection("Banco")] on TesteBanco, so that its tests share the
    /// Banco fixture and do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("Banco")]
    public class ColecaoBanco : ICollectionFixture<Banco> { }
}

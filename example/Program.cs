// Exemplo: carrega o esquema e os dados de exemplo no banco e mostra o que alguns DAOs devolvem,
// criados como o programa os cria. A string de conexão vem de DAO_CONNECTION_STRING; sem ela, o
// substituto do SQL Server de stubs/ em 127.0.0.1.
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using DAO;
using PERSISTENCIA;
using Utilitarios;

namespace Exemplo
{
    class Program
    {
        static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            string conexao = Environment.GetEnvironmentVariable("DAO_CONNECTION_STRING")
                ?? "Data Source=127.0.0.1,14330;Initial Catalog=dao;User ID=dao;Password=dao";
            Persistencia persistencia = new Persistencia(conexao);

            foreach (string arquivo in new[] { "schema.sql", "dados.sql" })
            {
                using (SqlCommand comando = new SqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, arquivo)), persistencia.SqlConnection))
                    comando.ExecuteNonQuery();
            }

            Mostrar(new LocalDAO(ref persistencia).listaEstados());
            Mostrar(new CulturaAgricolaDAO(ref persistencia).selectCulturaAgricola(Util.TipoCultura.Todas));
            Mostrar(new ManejoDAO(ref persistencia).selectManejoGrid(new int[] { 5103403 }, null, Util.EscalaLocal.Municipio, 2000, 2002, false));
            Mostrar(new ClimaDAO(ref persistencia).selectClima(new Guid("60000000-0000-0000-0000-000000000001")));
        }

        static void Mostrar(DataTable tabela)
        {
            Console.WriteLine("== " + tabela.TableName);
            string[] linha = new string[tabela.Columns.Count];
            for (int i = 0; i < linha.Length; i++) linha[i] = tabela.Columns[i].ColumnName.Replace("\n", " ");
            Console.WriteLine(string.Join(" | ", linha));
            foreach (DataRow registro in tabela.Rows)
            {
                for (int i = 0; i < linha.Length; i++) linha[i] = Convert.ToString(registro[i]);
                Console.WriteLine(string.Join(" | ", linha));
            }
            Console.WriteLine();
        }
    }
}

using System.Data.SqlClient;

namespace PERSISTENCIA
{
    /// <summary>
    /// Guarda a conexão com o banco que todos os DAOs usam. A conexão é aberta aqui, com a string
    /// de conexão dada por quem cria o objeto, e fica aberta (o ExecuteScalar dos DAOs precisa dela
    /// aberta).
    /// </summary>
    public class Persistencia
    {
        private SqlConnection _sqlConnection;

        public Persistencia(string connectionString)
        {
            _sqlConnection = new SqlConnection(connectionString);
            _sqlConnection.Open();
        }

        public SqlConnection SqlConnection
        {
            get { return _sqlConnection; }
        }
    }
}

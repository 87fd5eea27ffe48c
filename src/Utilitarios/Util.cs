namespace Utilitarios
{
    /// <summary>
    /// Enumerações usadas pelos DAOs. Os DAOs usam o primeiro nome de cada significado; os outros
    /// nomes de um mesmo significado têm o mesmo valor, para que um valor chegue igual a todos.
    /// </summary>
    public class Util
    {
        public enum EscalaLocal
        {
            Municipio = 0, municipio = 0, MUNICIPIO = 0, Nacional = 0,
            Microrregiao = 1, microrregiao = 1, MICRORREGIAO = 1, Microrregião = 1,
            Mesorregiao = 2, mesorregiao = 2, MESORREGIAO = 2, Mesorregião = 2,
            Estado = 3, estado = 3, ESTADO = 3,
            Regiao = 4, regiao = 4, REGIAO = 4, Regional = 4, status_nomeamento = 4
        }

        public enum Amostragem
        {
            Nenhum = 0, discreta = 0,
            Media = 1, media = 1,
            Soma = 2, total = 2
        }

        public enum TipoCultura
        {
            Temporaria = 0, Temporarias = 0, Temporário = 0,
            Permanente = 1, Permanentes = 1,
            Todas = 2,
            ProducaoLeite = 3
        }
    }
}

// STAND-IN FOR SQL SERVER. SQL Server can't be had here, so this small program takes its place for
// System.Data.SqlClient: it accepts connections on a loopback port, speaks the part of TDS that the
// client uses (pre-login without encryption, login, SQL batches, RPC sp_executesql) and runs every
// statement on PostgreSQL through Npgsql, binding the parameters by name. The T-SQL that PostgreSQL
// lacks (the uniqueidentifier type, + between strings, iif) is created on PostgreSQL's side when it
// starts. Only what the DAOs send is handled.
//
// Uso: dotnet SqlServerStandIn.dll [porta] [string de conexão do PostgreSQL]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public static class Program
    {
        const string Ponte = @"
            do $$ begin
                if not exists (select 1 from pg_type where typname = 'uniqueidentifier') then
                    create domain uniqueidentifier as uuid;
                end if;
            end $$;
            create or replace function iif(boolean, anycompatible, anycompatible) returns anycompatible
                language sql immutable as 'select case when $1 then $2 else $3 end';
            create or replace function tsql_soma_texto(text, text) returns text
                language sql immutable strict as 'select $1 || $2';
            do $$ begin
                if not exists (select 1 from pg_operator where oprname = '+'
                               and oprleft = 'text'::regtype and oprright = 'text'::regtype) then
                    create operator + (leftarg = text, rightarg = text, function = tsql_soma_texto);
                end if;
            end $$;";

        public static int Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 14330;
            string postgres = args.Length > 1 ? args[1] : "Host=127.0.0.1;Port=54329;Username=postgres;Database=dao";
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            using (var conexao = new NpgsqlConnection(postgres))
            {
                conexao.Open();
                using (var comando = new NpgsqlCommand(Ponte, conexao)) comando.ExecuteNonQuery();
            }

            var ouvinte = new TcpListener(IPAddress.Loopback, porta);
            ouvinte.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + porta);
            while (true)
            {
                TcpClient cliente = ouvinte.AcceptTcpClient();
                new Thread(() => new Sessao(cliente, postgres).Executar()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection, with its own PostgreSQL connection.</summary>
    class Sessao
    {
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive, sort id 52 (code page 1252)
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpClient cliente;
        readonly NetworkStream rede;
        readonly string textoConexaoPostgres;
        NpgsqlConnection postgres;
        int tamanhoPacote = 4096;

        public Sessao(TcpClient cliente, string textoConexaoPostgres)
        {
            this.cliente = cliente;
            this.rede = cliente.GetStream();
            this.textoConexaoPostgres = textoConexaoPostgres;
        }

        public void Executar()
        {
            try
            {
                while (true)
                {
                    byte tipo;
                    byte[] mensagem = LerMensagem(out tipo);
                    if (mensagem == null) break;
                    switch (tipo)
                    {
                        case 0x12: Enviar(PreLogin()); break;
                        case 0x10: Login(mensagem); break;
                        case 0x01: Enviar(Lote(mensagem)); break;
                        case 0x03: Enviar(Rpc(mensagem)); break;
                        // An attention packet (type 6) falls here as well and ends the session
                        // through the catch, whereas SQL Server answers an attention by cancelling
                        // the running request.
                        default: throw new InvalidDataException("TDS packet type not handled: " + tipo);
                    }
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally
            {
                if (postgres != null) postgres.Dispose();
                cliente.Close();
            }
        }

        #region Pacotes

        byte[] LerMensagem(out byte tipo)
        {
            var mensagem = new MemoryStream();
            var cabecalho = new byte[8];
            tipo = 0;
            while (true)
            {
                if (!LerTudo(cabecalho)) return null;
                tipo = cabecalho[0];
                int tamanho = (cabecalho[2] << 8) | cabecalho[3];
                var corpo = new byte[tamanho - 8];
                if (!LerTudo(corpo)) return null;
                mensagem.Write(corpo, 0, corpo.Length);
                if ((cabecalho[1] & 0x01) != 0) return mensagem.ToArray();
            }
        }

        bool LerTudo(byte[] buffer)
        {
            int lidos = 0;
            while (lidos < buffer.Length)
            {
                int n = rede.Read(buffer, lidos, buffer.Length - lidos);
                if (n == 0) return false;
                lidos += n;
            }
            return true;
        }

        void Enviar(byte[] resposta)
        {
            int maximo = tamanhoPacote - 8, posicao = 0;
            byte numero = 1;
            do
            {
                int n = Math.Min(maximo, resposta.Length - posicao);
                var pacote = new byte[n + 8];
                pacote[0] = 0x04;
                pacote[1] = (byte)(posicao + n == resposta.Length ? 0x01 : 0x00);
                pacote[2] = (byte)((n + 8) >> 8);
                pacote[3] = (byte)(n + 8);
                pacote[6] = numero++;
                Buffer.BlockCopy(resposta, posicao, pacote, 8, n);
                rede.Write(pacote, 0, pacote.Length);
                posicao += n;
            } while (posicao < resposta.Length);
        }

        #endregion

        #region Login

        static byte[] PreLogin()
        {
            // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS, then the data
            byte[][] valores = {
                new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var saida = new MemoryStream();
            int posicao = valores.Length * 5 + 1;
            for (int i = 0; i < valores.Length; i++)
            {
                saida.WriteByte((byte)i);
                saida.WriteByte((byte)(posicao >> 8)); saida.WriteByte((byte)posicao);
                saida.WriteByte(0); saida.WriteByte((byte)valores[i].Length);
                posicao += valores[i].Length;
            }
            saida.WriteByte(0xFF);
            foreach (var valor in valores) saida.Write(valor, 0, valor.Length);
            return saida.ToArray();
        }

        void Login(byte[] login)
        {
            // The user name and password in the login record are never read, so any credentials
            // are accepted; SQL Server checks them and refuses a failed login with error 18456.
            int pedido = BitConverter.ToInt32(login, 8);
            int inicioBanco = BitConverter.ToUInt16(login, 68), tamanhoBanco = BitConverter.ToUInt16(login, 70);
            string banco = Encoding.Unicode.GetString(login, inicioBanco, tamanhoBanco * 2);
            if (banco == string.Empty) banco = "master";

            postgres = new NpgsqlConnection(textoConexaoPostgres);
            postgres.Open();

            var s = new Saida();
            // The requested database is announced as the current one without checking that it
            // exists, whereas SQL Server refuses a login to a database it does not have.
            s.MudancaAmbiente(1, banco, "master");
            s.MudancaAmbienteBytes(7, Collation);
            // LOGINACK: interface SQL, TDS 7.4, program name and version
            var ack = new Saida();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 16, 0, 0, 0 });
            s.Byte(0xAD); s.UShort(ack.Tamanho); s.Bytes(ack.ToArray());
            int tamanho = Math.Min(Math.Max(pedido, 512), 32767);
            s.MudancaAmbiente(4, tamanho.ToString(), "4096");
            s.Done(0xFD, 0, 0, 0);
            Enviar(s.ToArray());
            tamanhoPacote = tamanho;
        }

        #endregion

        #region SQL

        byte[] Lote(byte[] mensagem)
        {
            int inicio = BitConverter.ToInt32(mensagem, 0);   // ALL_HEADERS
            string sql = Encoding.Unicode.GetString(mensagem, inicio, mensagem.Length - inicio);
            var s = new Saida();
            Executar(s, sql, new List<Parametro>(), 0xFD);
            return s.ToArray();
        }

        byte[] Rpc(byte[] mensagem)
        {
            var r = new BinaryReader(new MemoryStream(mensagem), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();            // ALL_HEADERS
            ushort tamanhoNome = r.ReadUInt16();
            if (tamanhoNome != 0xFFFF || r.ReadUInt16() != 10)
                throw new InvalidDataException("only sp_executesql is handled");
            r.ReadUInt16();                                   // option flags

            var parametros = new List<Parametro>();
            while (r.BaseStream.Position < r.BaseStream.Length)
                parametros.Add(Parametro.Ler(r));

            var s = new Saida();
            Parametro faltando = parametros.Find(p => p.Padrao);
            if (faltando != null)
                s.Erro(8178, string.Format("The parameterized query '({0})' expects the parameter '{1}', which was not supplied.",
                    parametros[1].Valor, faltando.Nome));
            else
                Executar(s, (string)parametros[0].Valor, parametros.GetRange(2, parametros.Count - 2), 0xFF);
            s.Byte(0x79); s.Int(0);                           // RETURNSTATUS
            s.Done(0xFE, (ushort)(s.TeveErro ? 0x02 : 0), 0xE0, 0);
            return s.ToArray();
        }

        void Executar(Saida s, string sql, List<Parametro> parametros, byte tokenDone)
        {
            if (OrdemRepetida(sql))
            {
                s.Falha(tokenDone, 169, "A column has been specified more than once in the order by list. Columns in the order by list must be unique.");
                return;
            }
            try
            {
                using (var comando = new NpgsqlCommand(sql, postgres))
                {
                    foreach (var p in parametros)
                        comando.Parameters.Add(new NpgsqlParameter(p.Nome.TrimStart('@'), p.TipoPostgres) { Value = p.Valor ?? DBNull.Value });
                    using (var leitor = comando.ExecuteReader())
                    {
                        bool houveResultado = false;
                        do
                        {
                            if (leitor.FieldCount == 0) continue;
                            houveResultado = true;
                            long linhas = Resultado(s, leitor);
                            s.Done(tokenDone, 0x11, 0xC1, linhas);   // DONE_MORE | DONE_COUNT, SELECT
                        } while (leitor.NextResult());
                        if (!houveResultado || tokenDone == 0xFD)
                            s.Done(tokenDone, (ushort)(tokenDone == 0xFD ? 0x10 : 0x11), 0xC3, Math.Max(leitor.RecordsAffected, 0));
                    }
                }
            }
            catch (PostgresException e)
            {
                // Every PostgreSQL error is reported as number 50000 with PostgreSQL's own message
                // text, where SQL Server gives each error its own number and text. Client code
                // that tests SqlException.Number will therefore see other values.
                s.Falha(tokenDone, 50000, e.MessageText);
            }
        }

        /// <summary>SQL Server refuses a column named twice in the ORDER BY that ends a statement
        /// (error 169); PostgreSQL accepts it.</summary>
        static bool OrdemRepetida(string sql)
        {
            int inicio = sql.LastIndexOf("order by", StringComparison.OrdinalIgnoreCase);
            if (inicio < 0 || sql.IndexOf(')', inicio) >= 0) return false;
            var colunas = new HashSet<string>();
            foreach (string item in sql.Substring(inicio + 8).Split(','))
            {
                string coluna = Regex.Replace(Regex.Replace(item.Trim().ToLowerInvariant(), @"\s+(asc|desc)$", ""), @"\s+", " ");
                if (!colunas.Add(coluna)) return true;
            }
            return false;
        }

        /// <summary>COLMETADATA and the rows of one result, read whole first so that a decimal
        /// column can be given the scale of its values.</summary>
        static long Resultado(Saida s, NpgsqlDataReader leitor)
        {
            int n = leitor.FieldCount;
            var linhas = new List<object[]>();
            while (leitor.Read())
            {
                var linha = new object[n];
                leitor.GetValues(linha);
                linhas.Add(linha);
            }

            var tipos = new Type[n];
            var escalas = new byte[n];
            s.Byte(0x81); s.UShort((ushort)n);
            for (int c = 0; c < n; c++)
            {
                tipos[c] = leitor.GetFieldType(c);
                // smallint and real columns are described as int and float, whereas SQL Server
                // describes such columns with their own sizes.
                if (tipos[c] == typeof(short)) tipos[c] = typeof(int);
                if (tipos[c] == typeof(float)) tipos[c] = typeof(double);
                s.Int(0); s.UShort(0x0001);                    // user type, nullable
                if (tipos[c] == typeof(int)) { s.Byte(0x26); s.Byte(4); }
                else if (tipos[c] == typeof(long)) { s.Byte(0x26); s.Byte(8); }
                else if (tipos[c] == typeof(double)) { s.Byte(0x6D); s.Byte(8); }
                else if (tipos[c] == typeof(bool)) { s.Byte(0x68); s.Byte(1); }
                else if (tipos[c] == typeof(Guid)) { s.Byte(0x24); s.Byte(16); }
                else if (tipos[c] == typeof(decimal))
                {
                    foreach (var linha in linhas)
                        if (linha[c] is decimal d) escalas[c] = Math.Max(escalas[c], d.Scale);
                    // Precision is always 38 and the scale is the largest scale found among the
                    // rows, 0 when there are none, where SQL Server sends the column's declared
                    // precision and scale.
                    s.Byte(0x6C); s.Byte(17); s.Byte(38); s.Byte(escalas[c]);
                }
                else { tipos[c] = typeof(string); s.Byte(0xE7); s.UShort(8000); s.Bytes(Collation); }
                string nome = leitor.GetName(c);
                s.BVarChar(nome == "?column?" ? string.Empty : nome);
            }

            foreach (var linha in linhas)
            {
                s.Byte(0xD1);
                for (int c = 0; c < n; c++)
                {
                    object valor = linha[c] is DBNull ? null : linha[c];
                    if (tipos[c] == typeof(string))
                    {
                        if (valor == null) { s.UShort(0xFFFF); continue; }
                        byte[] texto = Encoding.Unicode.GetBytes(Convert.ToString(valor, CultureInfo.InvariantCulture));
                        s.UShort((ushort)texto.Length); s.Bytes(texto);
                    }
                    else if (valor == null) s.Byte(0);
                    else if (tipos[c] == typeof(int)) { s.Byte(4); s.Int(Convert.ToInt32(valor)); }
                    else if (tipos[c] == typeof(long)) { s.Byte(8); s.Bytes(BitConverter.GetBytes((long)valor)); }
                    else if (tipos[c] == typeof(double)) { s.Byte(8); s.Bytes(BitConverter.GetBytes(Convert.ToDouble(valor))); }
                    else if (tipos[c] == typeof(bool)) { s.Byte(1); s.Byte((byte)((bool)valor ? 1 : 0)); }
                    else if (tipos[c] == typeof(Guid)) { s.Byte(16); s.Bytes(((Guid)valor).ToByteArray()); }
                    else
                    {
                        decimal d = (decimal)valor;
                        int[] bits = decimal.GetBits(d);
                        var magnitude = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
                        magnitude *= BigInteger.Pow(10, escalas[c] - d.Scale);
                        var bytes = new byte[16];
                        magnitude.ToByteArray(true, false).CopyTo(bytes, 0);
                        s.Byte(17); s.Byte((byte)(d < 0 ? 0 : 1)); s.Bytes(bytes);
                    }
                }
            }
            return linhas.Count;
        }

        #endregion
    }

    /// <summary>One RPC parameter: its name, its value and the PostgreSQL type to bind it as.</summary>
    class Parametro
    {
        public string Nome;
        public object Valor;
        public bool Padrao;
        public NpgsqlDbType TipoPostgres;

        public static Parametro Ler(BinaryReader r)
        {
            var p = new Parametro();
            p.Nome = new string(r.ReadChars(r.ReadByte()));
            p.Padrao = (r.ReadByte() & 0x02) != 0;
            byte tipo = r.ReadByte();
            switch (tipo)
            {
                case 0x26:                                     // INTN
                    r.ReadByte();
                    p.TipoPostgres = NpgsqlDbType.Integer;
                    int n = r.ReadByte();
                    if (n == 1) p.Valor = (int)r.ReadByte();
                    else if (n == 2) p.Valor = (int)r.ReadInt16();
                    else if (n == 4) p.Valor = r.ReadInt32();
                    else if (n == 8) { p.Valor = r.ReadInt64(); p.TipoPostgres = NpgsqlDbType.Bigint; }
                    break;
                case 0x24:                                     // GUIDN
                    r.ReadByte();
                    p.TipoPostgres = NpgsqlDbType.Uuid;
                    if (r.ReadByte() == 16) p.Valor = new Guid(r.ReadBytes(16));
                    break;
                case 0xE7:                                     // NVARCHAR
                case 0xA7:                                     // VARCHAR
                    ushort maximo = r.ReadUInt16();
                    byte[] collation = r.ReadBytes(5);
                    p.TipoPostgres = NpgsqlDbType.Text;
                    byte[] dados = maximo == 0xFFFF ? LerPlp(r) : LerCurto(r);
                    if (dados != null) p.Valor = (tipo == 0xE7 ? Encoding.Unicode : PaginaDeCodigo(collation)).GetString(dados);
                    break;
                case 0x63:                                     // NTEXT (long statements)
                    r.ReadInt32();
                    r.ReadBytes(5);
                    p.TipoPostgres = NpgsqlDbType.Text;
                    int tamanho = r.ReadInt32();
                    if (tamanho >= 0) p.Valor = Encoding.Unicode.GetString(r.ReadBytes(tamanho));
                    break;
                default:
                    throw new InvalidDataException("parameter type not handled: 0x" + tipo.ToString("X2"));
            }
            return p;
        }

        static byte[] LerCurto(BinaryReader r)
        {
            ushort n = r.ReadUInt16();
            return n == 0xFFFF ? null : r.ReadBytes(n);
        }

        static byte[] LerPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var dados = new MemoryStream();
            for (int n = r.ReadInt32(); n != 0; n = r.ReadInt32()) dados.Write(r.ReadBytes(n), 0, n);
            return dados.ToArray();
        }

        static Encoding PaginaDeCodigo(byte[] collation)
        {
            // sort id 52 is SQL_Latin1_General_CP1 (the one this stand-in announces); otherwise the LCID's
            int lcid = collation[0] | (collation[1] << 8) | ((collation[2] & 0x0F) << 16);
            return Encoding.GetEncoding(collation[4] == 52 ? 1252 : CultureInfo.GetCultureInfo(lcid).TextInfo.ANSICodePage);
        }
    }

    /// <summary>The tokens of one response, little-endian.</summary>
    class Saida
    {
        readonly MemoryStream dados = new MemoryStream();
        public bool TeveErro;

        public ushort Tamanho { get { return (ushort)dados.Length; } }
        public byte[] ToArray() { return dados.ToArray(); }
        public void Byte(byte b) { dados.WriteByte(b); }
        public void Bytes(byte[] b) { dados.Write(b, 0, b.Length); }
        public void UShort(ushort v) { Bytes(BitConverter.GetBytes(v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }

        public void BVarChar(string texto)
        {
            Byte((byte)texto.Length);
            Bytes(Encoding.Unicode.GetBytes(texto));
        }

        public void MudancaAmbiente(byte tipo, string novo, string antigo)
        {
            Byte(0xE3);
            UShort((ushort)(3 + 2 * (novo.Length + antigo.Length)));
            Byte(tipo); BVarChar(novo); BVarChar(antigo);
        }

        public void MudancaAmbienteBytes(byte tipo, byte[] novo)
        {
            Byte(0xE3);
            UShort((ushort)(3 + novo.Length));
            Byte(tipo); Byte((byte)novo.Length); Bytes(novo); Byte(0);
        }

        public void Done(byte token, ushort estado, ushort comando, long linhas)
        {
            Byte(token); UShort(estado); UShort(comando); Bytes(BitConverter.GetBytes(linhas));
        }

        /// <summary>An error and the DONE that ends the failed statement: DONE_ERROR, with DONE_MORE
        /// inside a procedure.</summary>
        public void Falha(byte tokenDone, int numero, string mensagem)
        {
            Erro(numero, mensagem);
            Done(tokenDone, (ushort)(tokenDone == 0xFD ? 0x02 : 0x03), 0, 0);
        }

        public void Erro(int numero, string mensagem)
        {
            TeveErro = true;
            var e = new Saida();
            e.Int(numero); e.Byte(1); e.Byte(16);
            e.UShort((ushort)mensagem.Length); e.Bytes(Encoding.Unicode.GetBytes(mensagem));
            // The server name and line number are fixed, and every error carries state 1 and class
            // 16, unlike SQL Server's per-error values.
            e.BVarChar("standin"); e.BVarChar(string.Empty); e.Int(1);
            Byte(0xAA); UShort(e.Tamanho); Bytes(e.ToArray());
        }
    }
}

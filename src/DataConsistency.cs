/*
 * Reads and writes a MySQL database for a mobile sales service: it logs errors, reads the server
 * clock, stores visits, justifications, orders and their items, and loads sellers, clients,
 * payment conditions, products and special prices. Most loaders take one tab-separated line, split
 * it by position, and bind each field as a string parameter. Each database statement gets its own
 * new connection, which is opened just before the command runs and closed in a finally block. Most
 * failures are written to the LOGS table through insertLog and reported as false. insertPedidos
 * instead logs and rethrows, and the two readers log and return a fallback value.
 */
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using System.Transactions;

namespace WebService_FocoMobile
{
    /// <summary>
    /// Static helpers with no shared state. Each method builds its own connection from the
    /// connection string it is given.
    /// </summary>
    class DataConsistency
    {
        /// <summary>
        /// A fixed directory path returned on every read. It is a constant string and is not built
        /// from any input.
        /// </summary>
        private static string caminho
        {
            get { return @"C:\BriroVia\LOGs\LogsFocomobile\"; }
        }
        
        /// <summary>
        /// Writes one row to LOGS with the database server's time and returns whether it worked.
        /// Every exception is caught, so callers inside their own catch blocks cannot be thrown out
        /// by a failed log. A null descricao, a bad connection string or a failed insert all end in
        /// false.
        /// </summary>
        public static bool insertLog(string descricao, string strConexao)
        {
            MySqlConnection con = null;
            try
            {
                con = new MySqlConnection(strConexao);
                MySqlCommand insertLOG = new MySqlCommand("INSERT INTO LOGS (DESCRICAO, DATA)" +
                                                          "VALUES (@descricao, NOW())", con);
                // Single quotes are removed before binding, so a message such as "can't open" is
                // stored as "cant open".
                insertLOG.Parameters.AddWithValue("@descricao", descricao.Replace("'",""));
                // The row is written outside the caller's transaction, so it stays when that rolls back.
                using (new TransactionScope(TransactionScopeOption.Suppress))
                {
                    con.Open();
                    insertLOG.ExecuteNonQuery();
                }
                // The connection is closed here on success. The finally block closes it again on
                // every path, including when Open or ExecuteNonQuery throws; closing an already
                // closed connection has no effect.
                con.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Returns the database server's current time, so callers use one clock no matter which
        /// machine runs the service. If the query fails or its result can't be parsed, the local
        /// machine time is returned instead.
        /// </summary>
        public static DateTime GetDataAtual(string stringConexao)
        {
            // Sets the fallback first, so the catch path still returns a usable value.
            DateTime data = DateTime.Now;

            MySqlConnection con = new MySqlConnection(stringConexao);
            try
            {
                MySqlCommand cmd = new MySqlCommand("SELECT NOW()", con);
                con.Open();
                // The scalar is turned into text and parsed back with the current culture. The ?.
                // turns a null result into a null string, and TryParse then returns false.
                if (DateTime.TryParse(cmd.ExecuteScalar()?.ToString(), out DateTime db))
                {
                    data = db;
                }
                else
                {
                    data = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and the local time set above is returned. If the
                // connection string itself is unusable, insertLog fails too and returns false
                // quietly.
                insertLog(ex.Message, stringConexao);
            }
            finally
            {
                if (con != null)
                    con.Close();
            }

            return data;
        }

        /// <summary>
        /// Returns the newest DATACRIACAO among orders stored with the given import text, or null
        /// when there is none. Lookups use the same null-to-empty rule as insertPedidos, so orders
        /// stored with a null import text are found by passing null here.
        /// </summary>
        public static DateTime? GetPedidoByTextoImportacao(string textoImportacao, string stringConexao)
        {
            DateTime? data = null;

            MySqlConnection con = new MySqlConnection(stringConexao);
            try
            {
                MySqlCommand cmd = new MySqlCommand("SELECT MAX(DATACRIACAO) FROM PEDIDOS WHERE TEXTOIMPORTACAO = @textoImportacao", con);
                // A null text is matched as "", which is the same value insertPedidos stores for a
                // null import text.
                cmd.Parameters.AddWithValue("@textoImportacao", textoImportacao ?? "");
                con.Open();
                // MAX over zero matching rows gives SQL NULL. Its text is empty, TryParse returns
                // false, and the method returns null. For example, an unknown import text returns
                // null, not a date.
                if (DateTime.TryParse(cmd.ExecuteScalar()?.ToString(), out DateTime db))
                {
                    data = db;
                }
                else
                {
                    data = null;
                }
            }
            catch (Exception ex)
            {
                // A database error is logged and the method returns null, the same result as no
                // match, so callers can't tell the two apart.
                insertLog(ex.Message, stringConexao);
            }
            finally
            {
                if (con != null)
                    con.Close();
            }

            return data;
        }

        /// <summary>
        /// Takes one tab-separated visit line: client, seller, sale value, note and visit date.
        /// DATACRIACAO is set by the server and is the column that deleteVisitasAntigas purges on.
        /// </summary>
        public static bool insertVisits(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                // Fields are read by position: 0 is the client, 1 the seller, 2 the sale value, 3
                // the note and 4 the visit date. A line with fewer than five fields throws
                // IndexOutOfRangeException, which is logged and returned as false. Extra fields
                // are ignored.
                string[] visits = text.Split('\t');
                string clientId = visits[0];
                string salesmanId = visits[1];
                string saleValue = visits[2];
                string reason = visits[3].Trim();
                // The date text is parsed with the current culture and rewritten as "yyyy-MM-dd
                // HH:mm:ss". For example, a value that parses to 5 March 14:30 becomes "…-03-05
                // 14:30:00". Text that can't be parsed throws FormatException and goes to the
                // catch.
                string visiting_date = Convert.ToDateTime(visits[4]).ToString("yyyy-MM-dd HH:mm:ss");
                // The note is trimmed first and then cut to 255 characters. A 300-character note
                // keeps its first 255 characters.
                if (reason.Length > 255)
                {
                    reason = reason.Substring(0, 255);
                }
                con = new MySqlConnection(stringConexao);
                MySqlCommand insertVisits = new MySqlCommand("INSERT INTO VISITAS (DATAVISITA,IDVENDEDOR,IDCLIENTE,OBSERVACAO,VALORVENDA,DATACRIACAO) VALUES (@dataVisita, @idVendedor, @idCliente, @observacao, @valorVenda, NOW())", con);
                insertVisits.Parameters.AddWithValue("@dataVisita", visiting_date);
                insertVisits.Parameters.AddWithValue("@idVendedor", salesmanId);
                insertVisits.Parameters.AddWithValue("@idCliente", clientId);
                insertVisits.Parameters.AddWithValue("@observacao", reason);
                insertVisits.Parameters.AddWithValue("@valorVenda", saleValue);
                con.Open();
                insertVisits.ExecuteNonQuery();
                con.Close();
                return true;
            }
            catch (Exception ex)
            {
                // Two log rows are written: the raw input line, so it can be replayed, and then
                // the exception message.
                insertLog("Visitas-Erro: " + text, stringConexao);
                insertLog("Visitas-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Stores one visit justification from a tab-separated line. Unlike insertVisits, the date
        /// field is bound as raw text with no parsing or reformatting.
        /// </summary>
        public static bool insertJustificativas(string text, string stringConexao)
        {
            MySqlConnection con = null;
            // The split runs before the try, so a null text throws NullReferenceException to the
            // caller instead of being logged.
            string[] justif = text.Split('\t');
            try
            {
                // The field order differs from the visits line: index 0 is the client and index 1
                // is the justification code, followed by the seller and the date.
                string justifId = justif[1];
                string clientId = justif[0];
                string codVend = justif[2];
                string data = justif[3];

                con = new MySqlConnection(stringConexao);
                MySqlCommand insertJustificativa = new MySqlCommand("INSERT INTO ZAgendaJustifica (CODVEND,CODCFO,CODJUST,DATA) VALUES (@codVend, @codCfo, @codJust, @data)", con);
                insertJustificativa.Parameters.AddWithValue("@codVend", codVend);
                insertJustificativa.Parameters.AddWithValue("@codCfo", clientId);
                insertJustificativa.Parameters.AddWithValue("@codJust", justifId);
                insertJustificativa.Parameters.AddWithValue("@data", data);
                con.Open();
                insertJustificativa.ExecuteNonQuery();
                con.Close();
                return true;
            }
            catch (Exception ex)
            {
                insertLog("Justificativa-Erro: " + text, stringConexao);
                insertLog("Justificativa-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Inserts one order and returns its new auto-increment id as a string, or "" if no id came
        /// back. Items are linked to that id later through insertItensPedidos. On failure it logs
        /// the line and the message and then rethrows, so callers must handle the exception.
        /// </summary>
        public static string insertPedidos(string text, string textoImportacao, string stringConexao)
        {
            MySqlConnection con = null;
            // Splitting happens outside the try, so a null text throws straight to the caller with
            // nothing logged.
            string[] pedido = text.Split('\t');
            try
            {
                string idVendedor = pedido[0];
                string idTipoPedido = pedido[1];
                string idcliente = pedido[2];
                string valorTotal = pedido[3];
                string tipoEntrega = pedido[4];
                // An empty delivery date falls back to today's local date. Otherwise the text is
                // parsed with the current culture. Either way it is sent as "yyyy/MM/dd", for
                // example an empty field on 5 March gives "…/03/05".
                string dataEntrega = (string.IsNullOrEmpty(pedido[5]) ? DateTime.Now : Convert.ToDateTime(pedido[5])).ToString("yyyy/MM/dd");
                string idCondicaoPagamento = pedido[6];
                string infoProducao = pedido[7];
                string infoEntrega = pedido[8];
                string infoFaturamento = pedido[9];

                con = new MySqlConnection(stringConexao);
                // Two statements are sent in one command. The INSERT returns no result set, so
                // ExecuteScalar returns the value from SELECT last_insert_id(). Because both run
                // on the same connection, the id is the one generated by this insert.
                MySqlCommand insertPedidos = new MySqlCommand("INSERT INTO PEDIDOS (IDCLIENTE, IDVENDEDOR, IDCONDPG, IDTIPOPEDIDO, VALORTOTAL," +
                                                                    "TIPOENTREGA, DATAENTREGA, INFOENTREGA, INFOPRODUCAO, INFOFATURAMENTO," +
                                                                    "DATACRIACAO, TEXTOIMPORTACAO) " +
                                                                    " VALUES (@idCliente, @idVendedor, @idCondPg, @idTipoPedido, @valorTotal, @tipoEntrega, @dataEntrega, @infoEntrega, @infoProducao, @infoFaturamento, NOW(), @textoImportacao); SELECT last_insert_id();", con);
                insertPedidos.Parameters.AddWithValue("@idCliente", idcliente);
                insertPedidos.Parameters.AddWithValue("@idVendedor", idVendedor);
                insertPedidos.Parameters.AddWithValue("@idCondPg", idCondicaoPagamento);
                insertPedidos.Parameters.AddWithValue("@idTipoPedido", idTipoPedido);
                insertPedidos.Parameters.AddWithValue("@valorTotal", valorTotal);
                insertPedidos.Parameters.AddWithValue("@tipoEntrega", tipoEntrega);
                insertPedidos.Parameters.AddWithValue("@dataEntrega", dataEntrega);
                insertPedidos.Parameters.AddWithValue("@infoEntrega", infoEntrega);
                insertPedidos.Parameters.AddWithValue("@infoProducao", infoProducao);
                insertPedidos.Parameters.AddWithValue("@infoFaturamento", infoFaturamento);
                // A null import text is stored as "", matching the lookup in
                // GetPedidoByTextoImportacao.
                insertPedidos.Parameters.AddWithValue("@textoImportacao", textoImportacao ?? "");
                con.Open();
                // The connection is closed right after the scalar is read. The id is already held
                // in lastid, so closing does not affect it.
                var lastid = insertPedidos.ExecuteScalar();
                con.Close();
                if (lastid != null)
                {
                    return lastid.ToString();
                }
                return "";
            }
            catch (Exception ex)
            {
                insertLog("Pedidos-Erro: " + text, stringConexao);
                insertLog("Pedidos-Erro: " + ex.Message, stringConexao);
                // Rethrowing after logging lets the caller stop the upload instead of going on
                // with no order id.
                throw ex;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Inserts one order item linked to idpedido, the id string returned by insertPedidos.
        /// Errors are logged and reported as false, and the caller then stores none of its upload.
        /// </summary>
        public static bool insertItensPedidos(string text, string stringConexao, string idpedido)
        {
            MySqlConnection con = null;
            // Item fields are separated by "||", not tabs: product id, price, quantity and an
            // optional edition.
            string[] itensPedido = text.Split(new string[] { "||" }, StringSplitOptions.None);
            try
            {
                string productId = itensPedido[0];
                string productPrice = itensPedido[1];
                string productQuantity = itensPedido[2];
                string editionId;
                // A line with only three fields gets edition "0". For example, "10||5.50||2"
                // stores product 10, price 5.50, quantity 2 and edition 0.
                if (itensPedido.Count() > 3 && itensPedido[3] != null)
                {
                    editionId = itensPedido[3];
                }
                else { editionId = "0"; }

                con = new MySqlConnection(stringConexao);
                MySqlCommand insertItensPedidos = new MySqlCommand("INSERT INTO ITENS_PEDIDOS(IDPEDIDO, IDPRODUTO, QUANTIDADE, PRECO, IDEDICAO) " +
                                                                    "VALUES(@idPedido, @idProduto, @quantidade, @preco, @idEdicao)", con);
                // The order id is bound as the text that insertPedidos returned.
                insertItensPedidos.Parameters.AddWithValue("@idPedido", idpedido);
                insertItensPedidos.Parameters.AddWithValue("@idProduto", productId);
                insertItensPedidos.Parameters.AddWithValue("@quantidade", productQuantity);
                insertItensPedidos.Parameters.AddWithValue("@preco", productPrice);
                insertItensPedidos.Parameters.AddWithValue("@idEdicao", editionId);
                con.Open();
                insertItensPedidos.ExecuteNonQuery();
                con.Close();
                return true;
            }
            catch (Exception ex)
            {
                insertLog("PedidosItens-Erro: " + text, stringConexao);
                insertLog("PedidosItens-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Plain insert of a seller from "id&lt;TAB&gt;name". It does not check for an existing
        /// row, so it fits loads into a table that was emptied first, for example with deleteTable.
        /// </summary>
        public static bool insertSeller(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] vendedor = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string sellerId = vendedor[0];
                string name = vendedor[1];
                con = new MySqlConnection(stringConexao);
                MySqlCommand insertVendedores = new MySqlCommand("INSERT INTO VENDEDORES (IDVENDEDOR, NOME)VALUES (@idVendedor, @nome)", con);
                insertVendedores.Parameters.AddWithValue("@idVendedor", sellerId);
                insertVendedores.Parameters.AddWithValue("@nome", name);
                con.Open();
                insertVendedores.ExecuteNonQuery();
                con.Close();
                return true;
            }
            catch (Exception ex)
            {
                insertLog("Vendedores-Erro: " + text, stringConexao);
                insertLog("Vendedores-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Upsert by seller id: it counts matching rows, then inserts when there are none or
        /// updates the name when there is at least one. The count and the write run on separate
        /// connections.
        /// </summary>
        public static bool insertSellerEvitarDuplicidade(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] vendedor = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string sellerId = vendedor[0];
                string name = vendedor[1];
                con = new MySqlConnection(stringConexao);
                MySqlCommand selectVendedores = new MySqlCommand("SELECT COUNT(*) FROM VENDEDORES WHERE IDVENDEDOR = @idVendedor", con);
                selectVendedores.Parameters.AddWithValue("@idVendedor", sellerId);
                con.Open();
                object result = selectVendedores.ExecuteScalar();
                con.Close();
                // A null count is treated as 0, so the insert path runs. Any count above zero,
                // including duplicates, takes the update path.
                if ((result == null ? 0 : Convert.ToInt32(result)) == 0)
                {
                    // A fresh connection object is created for the write. The finally block closes
                    // whichever connection con holds last.
                    con = new MySqlConnection(stringConexao);
                    MySqlCommand insertVendedores = new MySqlCommand("INSERT INTO VENDEDORES (IDVENDEDOR, NOME)VALUES (@idVendedor, @nome)", con);
                    insertVendedores.Parameters.AddWithValue("@idVendedor", sellerId);
                    insertVendedores.Parameters.AddWithValue("@nome", name);
                    con.Open();
                    insertVendedores.ExecuteNonQuery();
                    con.Close();
                }
                else
                {
                    con = new MySqlConnection(stringConexao);
                    // Only the name changes on update; the id stays the key.
                    MySqlCommand updateVendedores = new MySqlCommand("UPDATE VENDEDORES SET NOME = @nome  WHERE IDVENDEDOR = @idVendedor", con);
                    updateVendedores.Parameters.AddWithValue("@nome", name);
                    updateVendedores.Parameters.AddWithValue("@idVendedor", sellerId);
                    con.Open();
                    updateVendedores.ExecuteNonQuery();
                    con.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                insertLog("Vendedores-Erro: " + text, stringConexao);
                insertLog("Vendedores-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Plain insert of a client from four tab-separated fields: id, name, payment condition and
        /// seller.
        /// </summary>
        public static bool insertClient(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] client = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string id = client[0];
                string descr = client[1];
                string condPagto = client[2];
                string idVendedor = client[3];

                con = new MySqlConnection(stringConexao);
                MySqlCommand insertCliente = new MySqlCommand("INSERT INTO CLIENTES (IDCLIENTE,NOME,IDCONDPG,IDVENDEDOR)VALUES (@idCliente, @nome, @idCondPg, @idVendedor)", con);
                insertCliente.Parameters.AddWithValue("@idCliente", id);
                insertCliente.Parameters.AddWithValue("@nome", descr);
                insertCliente.Parameters.AddWithValue("@idCondPg", condPagto);
                insertCliente.Parameters.AddWithValue("@idVendedor", idVendedor);
                con.Open();
                insertCliente.ExecuteNonQuery();
                con.Close();
                return true;
            }
            catch (Exception ex)
            {
                insertLog("Cliente-Erro: " + text, stringConexao);
                insertLog("Cliente-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Upsert by client id: it counts, then inserts the row or updates all three non-key
        /// columns.
        /// </summary>
        public static bool insertClientEvitarDuplicidade(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] client = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string id = client[0];
                string descr = client[1];
                string condPagto = client[2];
                string idVendedor = client[3];

                con = new MySqlConnection(stringConexao);
                MySqlCommand selectCliente = new MySqlCommand("SELECT COUNT(*) FROM CLIENTES WHERE IDCLIENTE = @idCliente", con);
                selectCliente.Parameters.AddWithValue("@idCliente", id);
                con.Open();
                object result = selectCliente.ExecuteScalar();
                con.Close();
                // A null or zero count inserts; any other count updates every row with this id.
                if ((result == null ? 0 : Convert.ToInt32(result)) == 0)
                {
                    con = new MySqlConnection(stringConexao);
                    MySqlCommand insertCliente = new MySqlCommand("INSERT INTO CLIENTES (IDCLIENTE,NOME,IDCONDPG,IDVENDEDOR)VALUES (@idCliente, @nome, @idCondPg, @idVendedor)", con);
                    insertCliente.Parameters.AddWithValue("@idCliente", id);
                    insertCliente.Parameters.AddWithValue("@nome", descr);
                    insertCliente.Parameters.AddWithValue("@idCondPg", condPagto);
                    insertCliente.Parameters.AddWithValue("@idVendedor", idVendedor);
                    con.Open();
                    insertCliente.ExecuteNonQuery();
                    con.Close();
                }
                else
                {
                    con = new MySqlConnection(stringConexao);
                    // The update overwrites name, payment condition and seller, so the incoming
                    // line fully replaces those values.
                    MySqlCommand updateCliente = new MySqlCommand("UPDATE CLIENTES SET NOME = @nome, IDCONDPG = @idCondPg, IDVENDEDOR = @idVendedor  WHERE IDCLIENTE = @idCliente", con);
                    updateCliente.Parameters.AddWithValue("@nome", descr);
                    updateCliente.Parameters.AddWithValue("@idCondPg", condPagto);
                    updateCliente.Parameters.AddWithValue("@idVendedor", idVendedor);
                    updateCliente.Parameters.AddWithValue("@idCliente", id);
                    con.Open();
                    updateCliente.ExecuteNonQuery();
                    con.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                insertLog("Cliente-Erro: " + text, stringConexao);
                insertLog("Cliente-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Plain insert of a payment condition from id, description and first installment. Fields
        /// after index 2 are ignored.
        /// </summary>
        public static bool insertPayCondition(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] payCondition = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string id = payCondition[0];
                string descr = payCondition[1];
                string inst1 = payCondition[2];
                con = new MySqlConnection(stringConexao);
                MySqlCommand insertCondPagto = new MySqlCommand("INSERT INTO CONDICOES_PAGAMENTO (IDCONDPG, DESCRICAO, PARCELA01)" +
                                                                    "VALUES (@idCondPg, @descricao, @parcela01)", con);
                insertCondPagto.Parameters.AddWithValue("@idCondPg", id);
                insertCondPagto.Parameters.AddWithValue("@descricao", descr);
                insertCondPagto.Parameters.AddWithValue("@parcela01", inst1);
                con.Open();
                insertCondPagto.ExecuteNonQuery();
                con.Close();
                return true;
            }
            catch (Exception ex)
            {
                insertLog("CondicaoPagamento-Erro: " + text, stringConexao);
                insertLog("CondicaoPagamento-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Upsert by payment condition id. It inserts the condition when the count is zero and
        /// otherwise updates its description and first installment.
        /// </summary>
        public static bool insertPayConditionEvitarDuplicidade(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] payCondition = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string id = payCondition[0];
                string descr = payCondition[1];
                string inst1 = payCondition[2];
                con = new MySqlConnection(stringConexao);
                MySqlCommand selectCondPagto = new MySqlCommand("SELECT COUNT(*) FROM CONDICOES_PAGAMENTO WHERE IDCONDPG = @idCondPg", con);
                selectCondPagto.Parameters.AddWithValue("@idCondPg", id);
                con.Open();
                object result = selectCondPagto.ExecuteScalar();
                con.Close();
                // A null count is treated as no existing row, so the insert path runs.
                if ((result == null ? 0 : Convert.ToInt32(result)) == 0)
                {
                    con = new MySqlConnection(stringConexao);
                    MySqlCommand insertCondPagto = new MySqlCommand("INSERT INTO CONDICOES_PAGAMENTO (IDCONDPG, DESCRICAO, PARCELA01)" +
                                                                    "VALUES (@idCondPg, @descricao, @parcela01)", con);
                    insertCondPagto.Parameters.AddWithValue("@idCondPg", id);
                    insertCondPagto.Parameters.AddWithValue("@descricao", descr);
                    insertCondPagto.Parameters.AddWithValue("@parcela01", inst1);
                    con.Open();
                    insertCondPagto.ExecuteNonQuery();
                    con.Close();
                }
                else
                {
                    con = new MySqlConnection(stringConexao);
                    MySqlCommand updateCondPagto = new MySqlCommand("UPDATE CONDICOES_PAGAMENTO SET DESCRICAO = @descricao, PARCELA01 = @parcela01  WHERE IDCONDPG = @idCondPg", con);
                    updateCondPagto.Parameters.AddWithValue("@descricao", descr);
                    updateCondPagto.Parameters.AddWithValue("@parcela01", inst1);
                    updateCondPagto.Parameters.AddWithValue("@idCondPg", id);
                    con.Open();
                    updateCondPagto.ExecuteNonQuery();
                    con.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                insertLog("CondicaoPagamento-Erro: " + text, stringConexao);
                insertLog("CondicaoPagamento-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Plain insert of a product from eight tab-separated fields. Fewer fields throw
        /// IndexOutOfRangeException, which is logged and returned as false.
        /// </summary>
        public static bool insertProduct(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] product = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string id = product[0];
                string descr = product[1];
                // Decimal commas become dots, so "12,50" is sent as "12.50". The same applies to
                // the multiple on the next line.
                string price = product[2].Replace(",", ".");
                string minVol = product[3].Replace(",", ".");
                string idClass = product[4];
                string idProdDesc = product[5];
                string codigoProduto = product[6];
                string idEdicao = product[7];

                // The description is cut to its first 100 characters before binding.
                if (descr.Length > 100)
                {
                    descr = descr.Substring(0, 100);
                }

                con = new MySqlConnection(stringConexao);
                MySqlCommand insertProduct = new MySqlCommand("INSERT INTO PRODUTOS (IDPRODUTO, DESCRICAO, PRECO, MULTIPLO, IDCLASSE, IDDESCPRODUTO, CODIGOPRODUTO, IDEDICAO)VALUES (@idProduto, @descricao, @preco, @multiplo, @idClasse, @idDescProduto, @codigoProduto, @idEdicao)", con);
                insertProduct.Parameters.AddWithValue("@idProduto", id);
                insertProduct.Parameters.AddWithValue("@descricao", descr);
                insertProduct.Parameters.AddWithValue("@preco", price);
                insertProduct.Parameters.AddWithValue("@multiplo", minVol);
                insertProduct.Parameters.AddWithValue("@idClasse", idClass);
                insertProduct.Parameters.AddWithValue("@idDescProduto", idProdDesc);
                insertProduct.Parameters.AddWithValue("@codigoProduto", codigoProduto);
                insertProduct.Parameters.AddWithValue("@idEdicao", idEdicao);
                con.Open();
                insertProduct.ExecuteNonQuery();
                con.Close();
                return true;
            }
            catch (Exception ex)
            {
                insertLog("Produtos-Erro: " + text, stringConexao);
                insertLog("Produtos-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Upsert keyed on product id and edition together, so the same product id can have one row
        /// per edition.
        /// </summary>
        public static bool insertProductEvitarDuplicidade(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] product = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string id = product[0];
                string descr = product[1];
                string price = product[2].Replace(",", ".");
                string minVol = product[3].Replace(",", ".");
                string idClass = product[4];
                string idProdDesc = product[5];
                string codigoProduto = product[6];
                string idEdicao = product[7];

                con = new MySqlConnection(stringConexao);
                MySqlCommand selectProduct = new MySqlCommand("SELECT COUNT(*) FROM PRODUTOS WHERE IDPRODUTO = @idProduto AND IDEDICAO = @idEdicao", con);
                selectProduct.Parameters.AddWithValue("@idProduto", id);
                selectProduct.Parameters.AddWithValue("@idEdicao", idEdicao);
                con.Open();
                object result = selectProduct.ExecuteScalar();
                con.Close();

                // A null count becomes 0 here, and res picks the branch below.
                int res = (result == null ? 0 : Convert.ToInt32(result));

                // The description is truncated after the count and before either branch, so
                // inserts and updates both store at most 100 characters.
                if (descr.Length > 100)
                {
                    descr = descr.Substring(0, 100);
                }

                if (res == 0)
                {
                    con = new MySqlConnection(stringConexao);
                    MySqlCommand insertProduct = new MySqlCommand("INSERT INTO PRODUTOS (IDPRODUTO, DESCRICAO, PRECO, MULTIPLO, IDCLASSE, IDDESCPRODUTO, CODIGOPRODUTO, IDEDICAO)VALUES (@idProduto, @descricao, @preco, @multiplo, @idClasse, @idDescProduto, @codigoProduto, @idEdicao)", con);
                    insertProduct.Parameters.AddWithValue("@idProduto", id);
                    insertProduct.Parameters.AddWithValue("@descricao", descr);
                    insertProduct.Parameters.AddWithValue("@preco", price);
                    insertProduct.Parameters.AddWithValue("@multiplo", minVol);
                    insertProduct.Parameters.AddWithValue("@idClasse", idClass);
                    insertProduct.Parameters.AddWithValue("@idDescProduto", idProdDesc);
                    insertProduct.Parameters.AddWithValue("@codigoProduto", codigoProduto);
                    insertProduct.Parameters.AddWithValue("@idEdicao", idEdicao);
                    con.Open();
                    insertProduct.ExecuteNonQuery();
                    con.Close();
                }
                else
                {
                    con = new MySqlConnection(stringConexao);
                    // The update changes only the description, price and multiple. Class,
                    // description id and product code keep the values from the first insert.
                    MySqlCommand updateProduct = new MySqlCommand("UPDATE PRODUTOS SET DESCRICAO = @descricao, PRECO = @preco, MULTIPLO = @multiplo " +
                        "WHERE IDPRODUTO = @idProduto AND IDEDICAO = @idEdicao", con);
                    updateProduct.Parameters.AddWithValue("@descricao", descr);
                    updateProduct.Parameters.AddWithValue("@preco", price);
                    updateProduct.Parameters.AddWithValue("@multiplo", minVol);
                    updateProduct.Parameters.AddWithValue("@idProduto", id);
                    updateProduct.Parameters.AddWithValue("@idEdicao", idEdicao);
                    con.Open();
                    updateProduct.ExecuteNonQuery();
                    con.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                insertLog("Produtos-Erro: " + text, stringConexao);
                insertLog("Produtos-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Plain insert of a special price for one product and client. The price has its decimal
        /// comma turned into a dot, for example "3,99" becomes "3.99".
        /// </summary>
        public static bool insertSpecialPrice(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] specialPrice = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string idProduct = specialPrice[0];
                string idClient = specialPrice[1];
                string priceSpecial = specialPrice[2].Replace(",", ".");

                con = new MySqlConnection(stringConexao);
                MySqlCommand insertPrecoEspecial = new MySqlCommand("INSERT INTO PRECOS_ESPECIAIS (IDPRODUTO,IDCLIENTE,PRECOESPECIAL)" +
                                                     "VALUES (@idProduto, @idCliente, @precoEspecial)", con);
                insertPrecoEspecial.Parameters.AddWithValue("@idProduto", idProduct);
                insertPrecoEspecial.Parameters.AddWithValue("@idCliente", idClient);
                insertPrecoEspecial.Parameters.AddWithValue("@precoEspecial", priceSpecial);
                con.Open();
                insertPrecoEspecial.ExecuteNonQuery();
                con.Close();
                return true;
            }
            catch (Exception ex)
            {
                insertLog("PrecoEspecial-Erro: " + text, stringConexao);
                insertLog("PrecoEspecial-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Upsert keyed on product and client. It inserts a new special price or updates the
        /// existing one.
        /// </summary>
        public static bool insertSpecialPriceEvitarDuplicidade(string text, string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                string[] specialPrice = text.Split(new string[] { "\t" }, StringSplitOptions.None);
                string idProduct = specialPrice[0];
                string idClient = specialPrice[1];
                string priceSpecial = specialPrice[2].Replace(",", ".");

                con = new MySqlConnection(stringConexao);
                MySqlCommand selectPrecoEspecial = new MySqlCommand("SELECT COUNT(*) FROM PRECOS_ESPECIAIS WHERE IDPRODUTO = @idProduto AND IDCLIENTE = @idCliente", con);
                selectPrecoEspecial.Parameters.AddWithValue("@idProduto", idProduct);
                selectPrecoEspecial.Parameters.AddWithValue("@idCliente", idClient);
                con.Open();
                object result = selectPrecoEspecial.ExecuteScalar();
                con.Close();

                // A null count is read as 0, so the insert path runs.
                int res = (result == null ? 0 : Convert.ToInt32(result));

                if (res == 0)
                {
                    con = new MySqlConnection(stringConexao);
                    MySqlCommand insertPrecoEspecial = new MySqlCommand("INSERT INTO PRECOS_ESPECIAIS (IDPRODUTO,IDCLIENTE,PRECOESPECIAL)" +
                                                         "VALUES (@idProduto, @idCliente, @precoEspecial)", con);
                    insertPrecoEspecial.Parameters.AddWithValue("@idProduto", idProduct);
                    insertPrecoEspecial.Parameters.AddWithValue("@idCliente", idClient);
                    insertPrecoEspecial.Parameters.AddWithValue("@precoEspecial", priceSpecial);
                    con.Open();
                    insertPrecoEspecial.ExecuteNonQuery();
                    con.Close();
                }
                else
                {
                    con = new MySqlConnection(stringConexao);
                    // Only the price column is rewritten; the product and client pair stays the
                    // key.
                    MySqlCommand updatePrecoEspecial = new MySqlCommand("UPDATE PRECOS_ESPECIAIS SET PRECOESPECIAL = @precoEspecial WHERE IDPRODUTO = @idProduto AND IDCLIENTE = @idCliente", con);
                    updatePrecoEspecial.Parameters.AddWithValue("@precoEspecial", priceSpecial);
                    updatePrecoEspecial.Parameters.AddWithValue("@idProduto", idProduct);
                    updatePrecoEspecial.Parameters.AddWithValue("@idCliente", idClient);
                    con.Open();
                    updatePrecoEspecial.ExecuteNonQuery();
                    con.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                insertLog("PrecoEspecial-Erro: " + text, stringConexao);
                insertLog("PrecoEspecial-Erro: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Removes every row from the named table and returns whether it worked. The name is placed
        /// into the SQL text exactly as given, so it must match a table name. On failure the table
        /// name is included in the log entry.
        /// </summary>
        public static bool deleteTable(string stringConexao, string nomeTabela)
        {
            MySqlConnection con = null;
            try
            {
                con = new MySqlConnection(stringConexao);
                MySqlCommand queryTabela = new MySqlCommand("DELETE FROM "+ nomeTabela, con);
                con.Open();
                queryTabela.ExecuteNonQuery();
                con.Close();
                return true;
            }
            catch (Exception ex)
            {
                insertLog("DELETAR-"+ nomeTabela+": "+ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Deletes orders created more than 30 days before the server's NOW(), along with their
        /// items, as one unit. It returns false and logs if either delete fails.
        /// </summary>
        public static bool deletePedidosAntigos(string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                // Items are deleted first because their WHERE clause needs the join to PEDIDOS. If
                // the orders were deleted first, the join would find no parent rows and the old
                // items would remain.
                string strDeleteItemPedidosAntigos = "DELETE ITENS_PEDIDOS FROM ITENS_PEDIDOS INNER JOIN PEDIDOS ON ITENS_PEDIDOS.IDPEDIDO = PEDIDOS.IDPEDIDO " +
                " WHERE PEDIDOS.DATACRIACAO < DATE_ADD(NOW(), INTERVAL -30 DAY) ";
                string strDeletePedidosAntigos = "DELETE FROM PEDIDOS WHERE DATACRIACAO < DATE_ADD(NOW(), INTERVAL -30 DAY)";
                // Connections opened inside this scope enlist in the ambient transaction.
                // insertLog suppresses it, so error logs are kept even if these deletes roll back.
                using (var scope = new TransactionScope())
                {
                    con = new MySqlConnection(stringConexao);
                    MySqlCommand queryItensPedidosAntigos = new MySqlCommand(strDeleteItemPedidosAntigos, con);
                    con.Open();
                    queryItensPedidosAntigos.ExecuteNonQuery();
                    con.Close();

                    // A new connection is opened for the second delete. Both statements run in one
                    // transaction, so if this one fails the items are kept with their orders.
                    con = new MySqlConnection(stringConexao);
                    MySqlCommand queryPedidosAntigos = new MySqlCommand(strDeletePedidosAntigos, con);
                    con.Open();
                    queryPedidosAntigos.ExecuteNonQuery();
                    con.Close();

                    // Complete marks the transaction to commit when the scope is disposed. An
                    // exception before this line skips it, and both deletes roll back.
                    scope.Complete();
                }

                return true;
            }
            catch (Exception ex)
            {
                insertLog("DELETAR-PEDIDOSVELHOS: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Deletes visits whose server-set DATACRIACAO is more than 3 days before the server's
        /// NOW(). The visit date sent by the device is not used.
        /// </summary>
        public static bool deleteVisitasAntigas(string stringConexao)
        {
            MySqlConnection con = null;
            try
            {
                // The cutoff is computed on the database server. For example, a visit stored 4
                // days ago is removed, and one stored 2 days ago stays.
                string strDeleteVisitasAntigas = "DELETE FROM VISITAS WHERE DATACRIACAO < DATE_ADD(NOW(), INTERVAL -3 DAY)";                         
                con = new MySqlConnection(stringConexao);
                MySqlCommand queryVisitasAntigas = new MySqlCommand(strDeleteVisitasAntigas, con);
                con.Open();
                queryVisitasAntigas.ExecuteNonQuery();
                con.Close();              

                return true;
            }
            catch (Exception ex)
            {
                // A failure is logged under its own prefix and returned as false. No transaction
                // is used because only one statement runs.
                insertLog("DELETAR-VISITASVELHAS: " + ex.Message, stringConexao);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }
    }
}

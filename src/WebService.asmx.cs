/*
 * Serves ASMX web methods that move data between a MySQL database and a mobile client as delimited
 * text or JSON. Read methods run a SELECT through GetTable or GetSelect, which flatten each row
 * into fields and rewrite numeric values to use a dot as the decimal mark. The agenda methods
 * build their own tab-separated rows ending in "&&&". Write methods split the posted text on "&&&"
 * or "||", pass each record to a DataConsistency insert call and stop at the first false result;
 * SetTable and SetPedidos run that loop inside a TransactionScope that is completed only on
 * success. All queries share one MySqlConnection field that each method opens and closes in a
 * finally block, so calls on one instance must not overlap.
 */
using JsonFocoMobile;
using MySql.Data.MySqlClient;
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.Services;
using UtilitiesBriroVia.ControleJson;
using System.Collections.Generic;
using System.Transactions;

namespace WebService_FocoMobile
{
    /// <summary>
    /// Descrição resumida de WebService
    /// </summary>
    [WebService(Namespace = "http://brirovia.com.br/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class WebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Read only by the constructor, so changing it affects only instances created afterwards;
        /// true selects the "FocoMobile" connection string, false selects "FocoMobileTask".
        /// </summary>
        public static bool devMode = false;
        /// <summary>
        /// Passed to every DataConsistency call, so inserts, deletes and log writes use the same
        /// database as the connection field.
        /// </summary>
        private String stringConexao;
        /// <summary>
        /// One connection per service instance, shared by GetTable, GetSelect, GetAgenda and
        /// GetAllAgenda; each opens it and closes it again in finally before returning.
        /// </summary>
        MySqlConnection connection;
        /// <summary>
        /// Record separator for posted visits, justifications and orders, and the row terminator of
        /// the agenda text; a payload with two records has the form first&amp;&amp;&amp;second.
        /// </summary>
        private String[] separador = new String[1] { "&&&" };

        /// <summary>
        /// Signature of the DataConsistency insert methods that SetTable and SetTableSemDelete call
        /// once per record; a false return stops their loop.
        /// </summary>
        private delegate bool InsertValue(string textConcat, string stringConexao);

        public WebService()
        {
            if (devMode)
            {
                stringConexao = ConfigurationManager.ConnectionStrings["FocoMobile"].ConnectionString;
            }
            else
            {
                stringConexao = ConfigurationManager.ConnectionStrings["FocoMobileTask"].ConnectionString;
            }

            // The connection is only constructed here; each query method opens it when it runs.
            connection = new MySqlConnection(stringConexao);
        }

        #region [Get]
        [WebMethod]
        public String GetSeller()
        {
            // The true flag ends each row with CRLF instead of "||".
            return GetTable("SELECT IDVENDEDOR, NOME FROM VENDEDORES", true);
        }

        [WebMethod]
        public String GetClient()
        {
            // MySQL FORMAT inserts thousands separators and REPLACE strips them, so IDCLIENTE is
            // returned as plain digits: 12345 becomes 12,345 and then 12345.
            return GetTable(@"SELECT IDVENDEDOR,REPLACE(FORMAT(IDCLIENTE, '0000'), ',', '') AS IDCLIENTE,NOME,IDCONDPG FROM CLIENTES", true);
        }

        [WebMethod]
        public String GetPayCondition()
        {
            // Descriptions starting with 'A' come first, sorted by PARCELA01 from high to low; the
            // second CASE is NULL for all other rows, so they fall back to DESCRICAO order.
            String comandText = @"SELECT IDCONDPG, DESCRICAO FROM CONDICOES_PAGAMENTO ORDER BY CASE WHEN LEFT(DESCRICAO, 1) = 'A' THEN 1 ELSE 2 END, CASE WHEN LEFT(DESCRICAO, 1) = 'A' THEN PARCELA01 END DESC, DESCRICAO";
            return GetTable(comandText, true);
        }

        [WebMethod]
        public String GetProduct()
        {
            // IDDESCPRODUTO and CODIGOPRODUTO are used only for sorting and are not among the
            // returned columns.
            return GetTable("SELECT IDPRODUTO, DESCRICAO, PRECO, MULTIPLO, IDCLASSE, IDEDICAO FROM PRODUTOS ORDER BY IDCLASSE, IDDESCPRODUTO, CODIGOPRODUTO", true);
        }

        [WebMethod]
        public String GetSpecialPrice()
        {
            // Sorted by client, so all special prices for one client arrive next to each other.
            return GetTable("SELECT IDPRODUTO, IDCLIENTE, PRECOESPECIAL FROM PRECOS_ESPECIAIS ORDER BY IDCLIENTE ASC", true);
        }

        [WebMethod]
        public string GetPedidos()
        {
            string comandText = @"SELECT IDPEDIDO, IDCLIENTE, IDVENDEDOR, IDCONDPG, IDTIPOPEDIDO, VALORTOTAL,TIPOENTREGA, DATAENTREGA, INFOENTREGA, INFOPRODUCAO, INFOFATURAMENTO, DATACRIACAO FROM PEDIDOS";
            // The false flag ends each row with "||", the same separator SetTable splits on; here
            // DATAENTREGA comes before INFOENTREGA, unlike the query in GetPedidosJson.
            return GetTable(comandText, false);
        }

        [WebMethod]
        public string GetItensPedidos()
        {
            string comandText = "SELECT IDPEDIDO, IDPRODUTO, QUANTIDADE, PRECO, IDEDICAO FROM ITENS_PEDIDOS ORDER BY IDPEDIDO";
            // Ordered by IDPEDIDO, so the items of one order are adjacent in the output.
            return GetTable(comandText, false);
        }

        [WebMethod]
        public string GetVisitas()
        {
            string comandText = "SELECT IDCLIENTE, IDVENDEDOR, VALORVENDA, OBSERVACAO, DATAVISITA FROM VISITAS";
            // There is no ORDER BY, so rows arrive in whatever order the server returns them.
            return GetTable(comandText, false);
        }

        [WebMethod]
        public string GetPedidosJson()
        {
            // This column order fixes the reader indices used below: DATACRIACAO is index 10 and
            // DATAENTREGA is index 11.
            string comandText = @"SELECT IDPEDIDO, IDCLIENTE, IDVENDEDOR, IDCONDPG, IDTIPOPEDIDO, VALORTOTAL,TIPOENTREGA, INFOENTREGA, INFOPRODUCAO, INFOFATURAMENTO, DATACRIACAO, DATAENTREGA FROM PEDIDOS";

            // GetSelect logs a failing query and returns an empty list, so a query error means no
            // orders are serialized rather than the request failing.
            List<List<object>> lstReaderPedido = GetSelect(comandText);

            // Itens Pedidos
            List<Json_PedidoItem> lstPedidoItem = new List<Json_PedidoItem>();
            string comandItemPedido = "SELECT IDPEDIDO, IDPRODUTO, IDEDICAO, QUANTIDADE, PRECO FROM ITENS_PEDIDOS ORDER BY IDPEDIDO";
            // All items are loaded once and matched to their orders in memory below, instead of
            // running one query per order.
            List<List<object>> lstReaderItemPedido = GetSelect(comandItemPedido);
            foreach (List<object> reader in lstReaderItemPedido)
            {
                // Each TryParse leaves 0 when a cell is DBNull or not numeric, so a bad cell
                // becomes zero instead of failing the request.
                int.TryParse(reader[0]?.ToString(), out int idPedido);
                int.TryParse(reader[1]?.ToString(), out int idProduto);
                int.TryParse(reader[2]?.ToString(), out int idEdicao);
                // GetSelect turned decimal commas into dots, and here the dot is turned back into
                // a comma before parsing with the current culture: "2.5" becomes "2,5".
                decimal.TryParse(reader[3]?.ToString()?.Replace(".", ","), out decimal quantidade);
                decimal.TryParse(reader[4]?.ToString()?.Replace(".", ","), out decimal preco);

                Json_PedidoItem pedidoItem = new Json_PedidoItem()
                {
                    IdPedido = idPedido,
                    IdProduto = idProduto,
                    IdEdicao = idEdicao,
                    Quantidade = quantidade,
                    Preco = preco
                };
                lstPedidoItem.Add(pedidoItem);
            }

            List<Json_Pedido> lstJsonPedido = new List<Json_Pedido>();
            foreach (List<object> reader in lstReaderPedido)
            {
                int.TryParse(reader[0]?.ToString(), out int idPedido);

                // FindAll returns an empty list, not null, for an order with no items; an item
                // whose IDPEDIDO matches no order is never attached and so is never serialized.
                List<Json_PedidoItem> listaPedidoItem = lstPedidoItem.FindAll(row => row.IdPedido == idPedido);

                int.TryParse(reader[1]?.ToString(), out int idCliente);
                int.TryParse(reader[2]?.ToString(), out int idVendedor);
                int.TryParse(reader[3]?.ToString(), out int idCondPg);
                int.TryParse(reader[4]?.ToString(), out int idTipo);
                decimal.TryParse(reader[5]?.ToString()?.Replace(".", ","), out decimal valorTotal);
                string tipoEntrega = reader[6]?.ToString();
                string infoEntrega = reader[7]?.ToString();
                string infoProducao = reader[8]?.ToString();
                string infoFaturamento = reader[9]?.ToString();
                // A missing or unparsable date leaves DateTime.MinValue.
                DateTime.TryParse(reader[10]?.ToString(), out DateTime dataCriacao);
                DateTime.TryParse(reader[11]?.ToString(), out DateTime dataEntrega);

                Json_Pedido json_Pedido = new Json_Pedido()
                {
                    IdPedido = idPedido,
                    IdCliente = idCliente,
                    IdVendedor = idVendedor,
                    IdCondpg = idCondPg,
                    IdTipoPedido = idTipo,
                    ValorTotal = valorTotal,
                    TipoEntrega = tipoEntrega,
                    InfoEntrega = infoEntrega,
                    InfoProducao = infoProducao,
                    InfoFaturamento = infoFaturamento,
                    DataCriacao = dataCriacao,
                    DataEntrega = dataEntrega,
                    ListaPedidoItem = listaPedidoItem
                };
                lstJsonPedido.Add(json_Pedido);
            }

            return SerializadorJson.SerializarJson(lstJsonPedido, true);
        }
        #endregion [Get]

        #region [Set]
        [WebMethod]
        public bool SetSeller(String text)
        {
            // Sellers use the variant with no deleteTable call and no transaction scope, so
            // records inserted before a failing one stay in place.
            return SetTableSemDelete(text, DataConsistency.insertSellerEvitarDuplicidade, "VENDEDORES");
        }

        [WebMethod]
        public bool SetClient(String text)
        {
            // Clients, payment conditions, products and special prices go through SetTable, which
            // calls deleteTable first and completes its transaction scope only if every record
            // inserts.
            return SetTable(text, DataConsistency.insertClientEvitarDuplicidade, "CLIENTES");
        }

        [WebMethod]
        public bool SetPayCondition(String text)
        {
            return SetTable(text, DataConsistency.insertPayConditionEvitarDuplicidade, "CONDICOES_PAGAMENTO");
        }

        [WebMethod]
        public bool SetProduct(String text)
        {
            return SetTable(text, DataConsistency.insertProductEvitarDuplicidade, "PRODUTOS");
        }

        [WebMethod]
        public bool SetSpecialPrice(String text)
        {
            return SetTable(text, DataConsistency.insertSpecialPriceEvitarDuplicidade, "PRECOS_ESPECIAIS");
        }

        [WebMethod]
        public bool SetRegisterVisit(String text)
        {
            Boolean result = false;
            String textConcat = "";

            try
            {
                // The raw payload is passed to insertLog before any parsing starts, so it is
                // logged even when a later step throws.
                DataConsistency.insertLog("Visitas-Log: " + text, stringConexao);

                // Empty entries are dropped, so repeated or trailing separators add no record; an
                // empty text leaves the loop unrun and the method returns false.
                List<String> listTextSplit = new List<string>(text.Split(separador, StringSplitOptions.RemoveEmptyEntries));
                for (int i = 0; i < listTextSplit.Count; i++)
                {
                    // A complete visit record has five tab-separated fields.
                    List<String> textSplit = new List<string>(listTextSplit[i].Split('\t'));
                    textConcat = "";

                    // A record with fewer than five fields absorbs the records after it:
                    // "a\tb\tc\td" followed by "e\tf" becomes "a\tb\tc\td-e\tf". Only the first
                    // two fields of the absorbed record are used, and absorbing stops once five
                    // fields are reached or the list runs out.
                    while (textSplit.Count < 5 && i + 1 < listTextSplit.Count)
                    {
                        String[] textConcatSplit = listTextSplit[i + 1].Split('\t');

                        // This needs at least four fields; a shorter record throws here, and the
                        // catch logs the error and returns false.
                        textSplit[3] += ("-" + textConcatSplit[0]);
                        if (textConcatSplit.Length > 1)
                        {
                            textSplit.Add(textConcatSplit[1]);
                        }
                        // Removing the absorbed record keeps i on the current record, so the outer
                        // loop then moves on to the first record that was not merged.
                        listTextSplit.RemoveAt(i + 1);
                    }

                    // The fields are joined back with tabs, with no tab before the first one.
                    foreach (String campo in textSplit)
                    {
                        if (textConcat == string.Empty)
                        {
                            textConcat += campo;
                        }
                        else
                        {
                            textConcat += ("\t" + campo);
                        }
                    }

                    // Each visit is inserted on its own, with no transaction scope around the
                    // loop, and the first false stops the loop.
                    result = DataConsistency.insertVisits(textConcat, stringConexao);

                    if (!result)
                    {
                        break;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog("Erro ao inserir visitas: " + ex.Message, stringConexao);
                return false;
            }
        }

        [WebMethod]
        public bool SetJustificados(String text)
        {
            Boolean result = false;

            // Empty entries are kept, so element 0 is always the text before the first separator,
            // and that element is discarded below.
            List<String> stringSeparada = new List<string>(text.Split(separador, StringSplitOptions.None));
            DataConsistency.insertLog("Justificativas-Log: " + text, stringConexao);

            // When the text contains no separator, this removes the only element; the loop then
            // does nothing and the method returns false.
            stringSeparada.RemoveAt(0);

            try
            {
                foreach (String textConcat in stringSeparada)
                {
                    // Calls run one by one with no transaction scope around them and stop at the
                    // first false.
                    result = DataConsistency.insertJustificativas(textConcat, stringConexao);

                    if (!result)
                    {
                        break;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog("Erro ao inserir justificados: " + ex.Message, stringConexao);
                return false;
            }
        }

        [WebMethod]
        public bool SetPedidos(String text)
        {
            Boolean result = false;
            // Separates an order header from its items inside one record: "H|||I1|||I2" gives
            // header H and items I1 and I2.
            String[] partition = { "|||" };

            List<String> stringSeparada = new List<string>(text.Split(separador, StringSplitOptions.None));
            DataConsistency.insertLog("Pedidos-Log: " + text, stringConexao);

            // Identical records posted twice in one payload are handled once, and several empty
            // entries collapse into one.
            stringSeparada = stringSeparada.Distinct().ToList();

            try
            {
                // The scope covers every order in the payload, so a single failure affects the
                // whole batch.
                using (var scope = new TransactionScope())
                {
                    foreach (String textConcat in stringSeparada)
                    {
                        // A record whose exact text was imported within the last ten minutes is
                        // skipped and counted as a success, so a resent payload does not create
                        // duplicate orders.
                        if (!IsPedidoJaExiste(textConcat))
                        {
                            String[] pedidoEItens = textConcat.Split(partition, StringSplitOptions.None);
                            // The header is inserted together with the full record text; the
                            // returned order code links the items to it, and a null or empty code
                            // means failure.
                            String CodNPed = DataConsistency.insertPedidos(pedidoEItens[0], textConcat, stringConexao);
                            result = !string.IsNullOrEmpty(CodNPed);
                            // Items are tried only while the header and every earlier item have
                            // succeeded.
                            for (int i = 1; result && i < pedidoEItens.Length; i++)
                            {
                                result = DataConsistency.insertItensPedidos(pedidoEItens[i], stringConexao, CodNPed);
                                if (!result)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            result = true;
                        }

                        // One failed order stops processing of the rest of the payload.
                        if (!result)
                        {
                            break;
                        }
                    }

                    if (result)
                    {
                        // Without Complete, disposing the scope rolls back any work enlisted in
                        // it; this also happens when an exception leaves the using block before
                        // the catch logs it.
                        scope.Complete();
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog("Erro ao inserir pedidos: " + ex.Message, stringConexao);
                return false;
            }
        }

        [WebMethod]
        public bool DeletePedidosVelhos()
        {
            try
            {
                // An exception from the delete is logged and reported as false instead of reaching
                // the client.
                return DataConsistency.deletePedidosAntigos(stringConexao);
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog("Erro ao deletar pedidos velhos: " + ex.Message, stringConexao);
                return false;
            }
        }

        [WebMethod]
        public bool DeleteVisitasVelhas()
        {
            try
            {
                // Uses the same pattern as DeletePedidosVelhos: an exception is logged and turned
                // into false.
                return DataConsistency.deleteVisitasAntigas(stringConexao);
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog("Erro ao deletar visitas velhas: " + ex.Message, stringConexao);
                return false;
            }
        }
        #endregion [Set]

        #region [Metodos genericos]
        /// <summary>
        /// Flattens every row of the query into one string with tab-separated fields. The flag
        /// picks the row terminator: CRLF when true, "||" when false. Each field value is appended
        /// as text, after numeric values have been rewritten to use a dot.
        /// </summary>
        private String GetTable(String comandText, Boolean isSeparadorQuebraLinha)
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                MySqlCommand cmd = new MySqlCommand(comandText, connection);
                connection.Open();

                string linha;
                if (isSeparadorQuebraLinha)
                {
                    linha = "\r\n";
                }
                else
                {
                    linha = "||";
                }

                MySqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            Object valor = reader.GetValue(i);

                            if (valor != null)
                            {
                                // Any value whose text parses as a Double under the current
                                // culture has its commas replaced by dots; with a comma-decimal
                                // culture "12,5" becomes "12.5", while an integer such as 7 is
                                // left unchanged.
                                if (Double.TryParse(valor.ToString(), out _))
                                    valor = valor.ToString().Replace(',', '.');
                            }
                            // DBNull is appended as an empty string, so a null column still keeps
                            // its tab position.
                            sb.Append(valor);

                            // The last field gets the row terminator instead of a tab, so no row
                            // ends with a trailing tab.
                            if (i == reader.FieldCount - 1)
                            {
                                sb.Append(linha);
                            }
                            else
                            {
                                sb.Append('\t');
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and whatever rows were already appended are returned, so a
                // failed query looks like a short or empty result.
                DataConsistency.insertLog(ex.Message, stringConexao);
            }
            finally
            {
                connection.Close();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns each row as a list of values in column order, for callers that parse the fields
        /// themselves. An empty list means the query found no rows or threw, in which case the
        /// error is logged.
        /// </summary>
        private List<List<object>> GetSelect(String comandText)
        {
            List<List<object>> list = new List<List<object>>();
            try
            {
                MySqlCommand cmd = new MySqlCommand(comandText, connection);
                connection.Open();

                MySqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        List<object> valores = new List<object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            Object valor = reader.GetValue(i);

                            if (valor != null)
                            {
                                // Uses the same rewrite as GetTable: numeric values become strings
                                // with a dot, while non-numeric values such as DateTime keep their
                                // original type.
                                if (Double.TryParse(valor.ToString(), out _))
                                    valor = valor.ToString().Replace(',', '.');
                            }
                            valores.Add(valor);
                        }
                        list.Add(valores);
                    }
                }
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog(ex.Message, stringConexao);
            }
            finally
            {
                connection.Close();
            }

            return list;
        }

        /// <summary>
        /// Replaces a table's contents from "||"-separated records: deleteTable and then one insert
        /// per record, all inside a TransactionScope that is completed only when the last insert
        /// returns true. A false insert or an exception leaves the scope uncompleted, and the
        /// method returns false.
        /// </summary>
        private Boolean SetTable(String text, InsertValue metodoSetValue, String nomeTabela)
        {
            try
            {
                String[] quebraLinha = { "||" };
                String[] stringSeparada = text.Split(quebraLinha, StringSplitOptions.RemoveEmptyEntries);

                Boolean result = false;

                using (var scope = new TransactionScope())
                {
                    // deleteTable runs only when there is at least one record, so an empty post
                    // leaves the table alone and returns false.
                    if (stringSeparada.Length > 0)
                    {
                        DataConsistency.deleteTable(stringConexao, nomeTabela);
                    }

                    foreach (String textConcat in stringSeparada)
                    {
                        // A false result ends the loop, leaving result false so Complete is
                        // skipped.
                        result = metodoSetValue(textConcat, stringConexao);

                        if (!result)
                        {
                            break;
                        }
                    }

                    if (result)
                    {
                        scope.Complete();
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog("Erro ao inserir " + nomeTabela + ": " + ex.Message, stringConexao);
                return false;
            }
        }

        /// <summary>
        /// Works like SetTable but does not call deleteTable and opens no transaction scope, so
        /// records inserted before a failure stay. Empty input also returns false here.
        /// </summary>
        private Boolean SetTableSemDelete(String text, InsertValue metodoSetValue, String nomeTabela)
        {
            try
            {
                String[] quebraLinha = { "||" };
                String[] stringSeparada = text.Split(quebraLinha, StringSplitOptions.RemoveEmptyEntries);

                Boolean result = false;

                foreach (String textConcat in stringSeparada)
                {
                    result = metodoSetValue(textConcat, stringConexao);

                    if (!result)
                    {
                        break;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog("Erro ao inserir " + nomeTabela + ": " + ex.Message, stringConexao);
                return false;
            }
        }

        /// <summary>
        /// Reports a duplicate only when DataConsistency finds an order with the same import text
        /// and the database clock is at most ten minutes past its date. A stored 10:00 with the
        /// current time 10:08 gives 8 minutes, which returns true; with 10:11 it returns false, so
        /// the order is inserted again.
        /// </summary>
        private Boolean IsPedidoJaExiste(String textoImportacao)
        {
            DateTime? data = DataConsistency.GetPedidoByTextoImportacao(textoImportacao, stringConexao);

            if (data != null)
            {
                var dataAtual = DataConsistency.GetDataAtual(stringConexao);

                // The database clock is used for both times rather than the web server's clock; a
                // stored date in the future gives a negative difference and also counts as a
                // duplicate.
                if ((dataAtual - (DateTime)data).TotalMinutes <= 10)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion [Metodos genericos]

        #region [Metodos especificos]
        /// <summary>
        /// Lists the active clients of one seller in the neighbourhoods scheduled for the given
        /// weekday, together with each client's latest visit date. Each row holds ten tab-separated
        /// fields and ends in "&amp;&amp;&amp;". A query error is logged, and the method then
        /// returns what was built so far.
        /// </summary>
        [WebMethod]
        public String GetAgenda(String codVend, String diaSemana)
        {
            MySqlCommand cmd = new MySqlCommand(
               "SELECT MAX(Data) AS ULTIMAVISITA, " +
               "FCFOSOL.CODCFO, FCFOSOL.NOMEFANTASIA, FCFOSOL.CONTATO, FCFOSOL.TELEFONE, FCFOSOL.CIDADE, FCFOSOL.BAIRRO, FCFOSOL.RUA, FCFOSOL.NUMERO, FCFOSOL.COMPLEMENTO " +
               "FROM ZZBairrosPorDia " +
               "INNER JOIN " +
               "ZZBAIRROS ON ZZBairrosPorDia.IDBAIRRO = ZZBAIRROS.IDBairro " +
               "INNER JOIN " +
               "ZZMUNICIPIO ON ZZBairrosPorDia.CODCIDADESGS = ZZMUNICIPIO.CodCidadeSGs " +
               "INNER JOIN " +
               "FCFOSOL ON FCFOSOL.BAIRRO = ZZBAIRROS.Bairro " +
               "AND FCFOSOL.CIDADE = ZZMUNICIPIO.NOMEMUNICIPIO " +
               "LEFT JOIN " +
               "ZRelVisitas ON FCFOSOL.CODCFO = ZRelVisitas.CODCFO " +
               "WHERE ZZBairrosPorDia.CODCIDADESGS IN (742, 845, 207, 272, 340, 344, 522, 639, 661, 677, 740, 68, 74) " +
               "AND FCFOSOL.CODVEN = @codVend AND ZZBairrosPorDia.DIASEMANA = @diaSemana AND FCFOSOL.ATIVO = 1 " +
                "GROUP BY FCFOSOL.CODCFO, FCFOSOL.NOMEFANTASIA, FCFOSOL.CONTATO, FCFOSOL.TELEFONE, FCFOSOL.CIDADE, FCFOSOL.BAIRRO, FCFOSOL.RUA, FCFOSOL.NUMERO, FCFOSOL.COMPLEMENTO " +
               "ORDER BY FCFOSOL.CODCFO"
               , connection);
            // Null arguments are sent as empty strings rather than as NULL parameters.
            cmd.Parameters.AddWithValue("@codVend", codVend ?? string.Empty);
            cmd.Parameters.AddWithValue("@diaSemana", diaSemana ?? string.Empty);

            String textReturn = "";

            try
            {
                connection.Open();
                MySqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Because of the LEFT JOIN, ULTIMAVISITA is NULL for clients with no row
                        // in ZRelVisitas; its DBNull text is empty, so these rows start with an
                        // empty field instead of a date.
                        if (reader.GetValue(0).ToString() != string.Empty)
                        {
                            // The date is formatted with the server's current culture, and every
                            // row, including the last, ends with the separator.
                            textReturn += reader.GetDateTime(0).ToString() + "\t" +
                               reader.GetValue(1).ToString() + "\t" +
                               reader.GetValue(2).ToString() + "\t" +
                               reader.GetValue(3).ToString() + "\t" +
                               reader.GetValue(4).ToString() + "\t" +
                               reader.GetValue(5).ToString() + "\t" +
                               reader.GetValue(6).ToString() + "\t" +
                               reader.GetValue(7).ToString() + "\t" +
                               reader.GetValue(8).ToString() + "\t" +
                               reader.GetValue(9).ToString() + separador[0];
                        }
                        else
                        {
                            textReturn += "\t" +
                               reader.GetValue(1).ToString() + "\t" +
                               reader.GetValue(2).ToString() + "\t" +
                               reader.GetValue(3).ToString() + "\t" +
                               reader.GetValue(4).ToString() + "\t" +
                               reader.GetValue(5).ToString() + "\t" +
                               reader.GetValue(6).ToString() + "\t" +
                               reader.GetValue(7).ToString() + "\t" +
                               reader.GetValue(8).ToString() + "\t" +
                               reader.GetValue(9).ToString() + separador[0];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog(ex.Message, stringConexao);
            }
            finally
            {
                connection.Close();
            }

            return textReturn;
        }

        /// <summary>
        /// Searches the same client set as GetAgenda without the weekday filter, matching the
        /// search text inside the client code or the trade name. The rows use the same format as
        /// GetAgenda.
        /// </summary>
        [WebMethod]
        public String GetAllAgenda(String codVend, String textoPesquisa, int tpPesquisa)
        {
            // For any tpPesquisa other than 1 or 2 this stays empty, leaving no column before
            // LIKE; the command then fails, the error is logged and an empty string is returned.
            String extraKey = "";

            switch (tpPesquisa)
            {
                case 1:
                    extraKey = "FCFOSOL.CODCFO";
                    break;
                case 2:
                    extraKey = "FCFOSOL.NOMEFANTASIA";
                    break;
            }

            MySqlCommand cmd = new MySqlCommand(
               "SELECT MAX(Data) AS ULTIMAVISITA, " +
              "FCFOSOL.CODCFO, FCFOSOL.NOMEFANTASIA, FCFOSOL.CONTATO, FCFOSOL.TELEFONE, FCFOSOL.CIDADE, FCFOSOL.BAIRRO, FCFOSOL.RUA, FCFOSOL.NUMERO, FCFOSOL.COMPLEMENTO " +
              "FROM ZZBairrosPorDia " +
              "INNER JOIN " +
              "ZZBAIRROS ON ZZBairrosPorDia.IDBAIRRO = ZZBAIRROS.IDBairro " +
              "INNER JOIN " +
              "ZZMUNICIPIO ON ZZBairrosPorDia.CODCIDADESGS = ZZMUNICIPIO.CodCidadeSGs " +
              "INNER JOIN " +
              "FCFOSOL ON FCFOSOL.BAIRRO = ZZBAIRROS.Bairro " +
              "AND FCFOSOL.CIDADE = ZZMUNICIPIO.NOMEMUNICIPIO " +
              "LEFT JOIN " +
              "ZRelVisitas ON FCFOSOL.CODCFO = ZRelVisitas.CODCFO " +
              "WHERE ZZBairrosPorDia.CODCIDADESGS IN (742, 845, 207, 272, 340, 344, 522, 639, 661, 677, 740, 68, 74) " +
              "AND FCFOSOL.CODVEN = @codVend AND " + extraKey + " like @textoPesquisa AND FCFOSOL.ATIVO = 1 " +
              "GROUP BY FCFOSOL.CODCFO, FCFOSOL.NOMEFANTASIA, FCFOSOL.CONTATO, FCFOSOL.TELEFONE, FCFOSOL.CIDADE, FCFOSOL.BAIRRO, FCFOSOL.RUA, FCFOSOL.NUMERO, FCFOSOL.COMPLEMENTO " +
              "ORDER BY FCFOSOL.CODCFO"
              , connection);
            cmd.Parameters.AddWithValue("@codVend", codVend ?? string.Empty);
            // The text is wrapped in % for a substring match; a null search text becomes "%%",
            // which matches any non-null value.
            cmd.Parameters.AddWithValue("@textoPesquisa", "%" + textoPesquisa + "%");

            String textReturn = "";

            try
            {
                connection.Open();
                MySqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // The branches mirror GetAgenda: an empty first field marks a client with
                        // no recorded visit.
                        if (reader.GetValue(0).ToString() != string.Empty)
                        {
                            textReturn += reader.GetDateTime(0).ToString() + "\t" +
                               reader.GetValue(1).ToString() + "\t" +
                               reader.GetValue(2).ToString() + "\t" +
                               reader.GetValue(3).ToString() + "\t" +
                               reader.GetValue(4).ToString() + "\t" +
                               reader.GetValue(5).ToString() + "\t" +
                               reader.GetValue(6).ToString() + "\t" +
                               reader.GetValue(7).ToString() + "\t" +
                               reader.GetValue(8).ToString() + "\t" +
                               reader.GetValue(9).ToString() + separador[0];
                        }
                        else
                        {
                            textReturn += "\t" +
                               reader.GetValue(1).ToString() + "\t" +
                               reader.GetValue(2).ToString() + "\t" +
                               reader.GetValue(3).ToString() + "\t" +
                               reader.GetValue(4).ToString() + "\t" +
                               reader.GetValue(5).ToString() + "\t" +
                               reader.GetValue(6).ToString() + "\t" +
                               reader.GetValue(7).ToString() + "\t" +
                               reader.GetValue(8).ToString() + "\t" +
                               reader.GetValue(9).ToString() + separador[0];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DataConsistency.insertLog(ex.Message, stringConexao);
            }
            finally
            {
                connection.Close();
            }

            return textReturn;
        }
        #endregion
    }
}

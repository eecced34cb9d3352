/*
 * Integration tests that drive the running web service over HTTP and check its answers through its
 * Get methods and through direct MySQL queries. Every test shares one database, so the assembly
 * attribute turns off parallel runs, and the constructor empties each listed table before each
 * test. Call posts form fields to a web method and unwraps the text of the XML reply. Sql runs a
 * parameterized command and returns its rows as pipe-joined strings. AddPedido, Pedido and
 * AddAgenda build fixture rows or upload payloads in the text formats the tests send and expect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebService_FocoMobile.Tests
{
    /// <summary>
    /// Calls the running service by HTTP POST, as its callers do, and sets up or reads the rows
    /// that no web method writes straight in its database.
    /// </summary>
    public class WebServiceTests
    {
        /// <summary>
        /// The FOCOMOBILE_URL environment variable overrides the local default address.
        /// </summary>
        static readonly string Url = Environment.GetEnvironmentVariable("FOCOMOBILE_URL") ?? "http://127.0.0.1:8080/WebService.asmx";
        const string Conexao = "Server=127.0.0.1;Database=focomobile;Uid=focomobile;Pwd=focomobile;";
        /// <summary>
        /// One client is reused for every call instead of being created per request.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Each table a test may fill; a table left out of this list keeps its rows into later
        /// tests.
        /// </summary>
        static readonly string[] Tabelas = { "VENDEDORES", "CLIENTES", "CONDICOES_PAGAMENTO", "PRODUTOS", "PRECOS_ESPECIAIS", "PEDIDOS", "ITENS_PEDIDOS", "VISITAS", "LOGS",
            "ZAgendaJustifica", "ZZBairrosPorDia", "ZZBAIRROS", "ZZMUNICIPIO", "FCFOSOL", "ZRelVisitas" };

        /// <summary>
        /// xUnit builds a new instance for each test, so this cleanup runs before every test.
        /// </summary>
        public WebServiceTests()
        {
            foreach (string tabela in Tabelas)
            {
                Sql("DELETE FROM " + tabela);
            }
        }

        /// <summary>
        /// Sends the arguments as form-urlencoded fields to Url plus "/" plus the method name, and
        /// blocks on .Result. A non-success status throws, which fails the test.
        /// </summary>
        static string Call(string method, params (string Nome, string Valor)[] args)
        {
            var body = new FormUrlEncodedContent(args.Select(a => new KeyValuePair<string, string>(a.Nome, a.Valor)));
            HttpResponseMessage response = Http.PostAsync(Url + "/" + method, body).Result;
            response.EnsureSuccessStatusCode();
            // Root.Value joins all the text inside the root element, so a reply of
            // <string>true</string> gives "true" and an empty element gives "".
            return XDocument.Parse(response.Content.ReadAsStringAsync().Result).Root.Value;
        }

        /// <summary>
        /// The Set methods take their whole payload in a single form field named "text".
        /// </summary>
        static string Set(string method, string text) => Call(method, ("text", text));

        static List<string> Sql(string comando, params object[] valores)
        {
            // Each call opens and disposes its own connection.
            using var con = new MySqlConnection(Conexao);
            using var cmd = new MySqlCommand(comando, con);
            for (int i = 0; i < valores.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, valores[i]);
            }
            con.Open();
            using MySqlDataReader reader = cmd.ExecuteReader();
            var linhas = new List<string>();
            while (reader.Read())
            {
                // Columns are joined with "|". The invariant culture writes decimals with a dot,
                // for example "150.50", and a NULL column becomes an empty string.
                linhas.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))));
            }
            return linhas;
        }

        /// <summary>
        /// Inserts an order for client 100, seller 7, condition 3 and type 1, delivered on
        /// 2026-12-20, with its id also written to TEXTOIMPORTACAO. It then adds one item per
        /// product, each with quantity 2, price 75.25 and edition 5. For example, AddPedido(2, ...,
        /// 20m, 11, 12) gives order 2 with two items.
        /// </summary>
        static void AddPedido(int id, DateTime criacao, decimal valorTotal, params int[] produtos)
        {
            Sql("INSERT INTO PEDIDOS (IDPEDIDO, IDCLIENTE, IDVENDEDOR, IDCONDPG, IDTIPOPEDIDO, VALORTOTAL, TIPOENTREGA, DATAENTREGA, INFOENTREGA, INFOPRODUCAO, INFOFATURAMENTO, DATACRIACAO, TEXTOIMPORTACAO) " +
                "VALUES (@p0, 100, 7, 3, 1, @p1, 'RETIRA', '2026-12-20', 'e', 'p', 'f', @p2, @p0)", id, valorTotal, criacao);
            foreach (int produto in produtos)
            {
                Sql("INSERT INTO ITENS_PEDIDOS (IDPEDIDO, IDPRODUTO, QUANTIDADE, PRECO, IDEDICAO) VALUES (@p0, @p1, 2, 75.25, 5)", id, produto);
            }
        }

        static string Pedido(string vendedor, string dataEntrega, params string[] itens)
            => string.Join("\t", vendedor, "1", "100", "150.50", "RETIRA", dataEntrega, "3", "prod", "entrega", "fat") + string.Concat(itens.Select(i => "|||" + i));

        /// <summary>
        /// Clients C1 and C2 are active, belong to seller 7 and sit in CENTRO of CIDADE A. C3 to C6
        /// each differ from them in one respect: the active flag, the district, the seller or the
        /// town.
        /// </summary>
        static void AddAgenda()
        {
            Sql("INSERT INTO ZZMUNICIPIO VALUES (742, 'CIDADE A'), (999, 'CIDADE X')");
            Sql("INSERT INTO ZZBAIRROS VALUES (1, 'CENTRO'), (2, 'NORTE')");
            Sql("INSERT INTO ZZBairrosPorDia VALUES (1, 742, '2'), (2, 742, '3'), (1, 999, '2')");
            Sql("INSERT INTO FCFOSOL (CODCFO, NOMEFANTASIA, CONTATO, TELEFONE, CIDADE, BAIRRO, RUA, NUMERO, COMPLEMENTO, CODVEN, ATIVO) VALUES " +
                "('C1', 'PADARIA', 'ANA', '5555', 'CIDADE A', 'CENTRO', 'RUA 1', '10', 'LOJA', '7', 1), ('C2', 'MERCADO', NULL, NULL, 'CIDADE A', 'CENTRO', NULL, NULL, NULL, '7', 1), " +
                "('C3', 'FECHADO', '', '', 'CIDADE A', 'CENTRO', '', '', '', '7', 0), ('C4', 'BAZAR', '', '', 'CIDADE A', 'NORTE', '', '', '', '7', 1), " +
                "('C5', 'OUTRO', '', '', 'CIDADE A', 'CENTRO', '', '', '', '8', 1), ('C6', 'LONGE', '', '', 'CIDADE X', 'CENTRO', '', '', '', '7', 1)");
            // C1 has two visits; the later one, 10/12 at 09:00, is the one expected to lead its
            // agenda line.
            Sql("INSERT INTO ZRelVisitas VALUES ('C1', '2026-12-01 10:00:00'), ('C1', '2026-12-10 09:00:00')");
        }

        [Fact]
        public void SetSellerAddsAndRenamesWithoutClearing()
        {
            Sql("INSERT INTO VENDEDORES VALUES (1, 'Antigo'), (3, 'Carla')");

            // Id 1 is renamed and id 2 added, while id 3, absent from the payload, survives. Each
            // listed row ends with "\n".
            Assert.Equal("true", Set("SetSeller", "1\tAna||2\tBruno"));
            Assert.Equal("1\tAna\n2\tBruno\n3\tCarla\n", Call("GetSeller"));
        }

        [Fact]
        public void SetClientReplacesTheTable()
        {
            // This row is absent from the first listing, so the upload replaces the table rather
            // than merging into it.
            Sql("INSERT INTO CLIENTES VALUES (99, 'Antigo', 1, 7)");

            Assert.Equal("true", Set("SetClient", "5\tCliente A\t1\t7||12\tCliente B\t2\t8"));
            // The listing moves the fourth input field to the front: "5\tCliente A\t1\t7" comes
            // back as "7\t5\tCliente A\t1".
            Assert.Equal("7\t5\tCliente A\t1\n8\t12\tCliente B\t2\n", Call("GetClient"));

            // A row that fails keeps the table as it was.
            Assert.Equal("false", Set("SetClient", "20\tCliente C\t1\t7||21\tCliente D"));
            Assert.Equal("7\t5\tCliente A\t1\n8\t12\tCliente B\t2\n", Call("GetClient"));
        }

        [Fact]
        public void PayConditionsListTheATermsFirst()
        {
            Assert.Equal("true", Set("SetPayCondition", "1\tBOLETO\t0||2\tA 30\t30||3\tA 60\t60"));
            // The third input field, the number of days, is not returned, and the rows come back
            // in the reverse of the input order.
            Assert.Equal("3\tA 60\n2\tA 30\n1\tBOLETO\n", Call("GetPayCondition"));
        }

        [Fact]
        public void ProductsStoreDecimalCommasAsDots()
        {
            // Each line has eight fields, with the price written with a comma. The listing gives
            // id, name, price, fourth field as a decimal, fifth field and eighth field, and it
            // drops the sixth and seventh.
            Assert.Equal("true", Set("SetProduct", "1\tCaderno\t12,50\t1\t2\t3\tP01\t5||2\tLapis\t0,99\t10\t1\t4\tP02\t5"));
            Assert.Equal("2\tLapis\t0.99\t10.00\t1\t5\n1\tCaderno\t12.50\t1.00\t2\t5\n", Call("GetProduct"));
        }

        [Fact]
        public void SpecialPricesAreStoredAndListedByClient()
        {
            Assert.Equal("true", Set("SetSpecialPrice", "1\t100\t3,99||2\t50\t4,00"));
            Assert.Equal("2\t50\t4.00\n1\t100\t3.99\n", Call("GetSpecialPrice"));
        }

        [Fact]
        public void SetPedidosStoresOrdersWithTheirItems()
        {
            // Orders are joined with "&&&"; the first carries two items.
            string texto = Pedido("7", "20/12/2026", "10||75.25||2||5", "11||1.00||3||5") + "&&&" + Pedido("8", "21/12/2026", "12||9.90||1||6");

            Assert.Equal("true", Set("SetPedidos", texto));
            // The day/month/year delivery date "20/12/2026" is stored as 2026-12-20.
            Assert.Equal(new[] { "7|100|3|1|150.50|2026-12-20", "8|100|3|1|150.50|2026-12-21" },
                Sql("SELECT IDVENDEDOR, IDCLIENTE, IDCONDPG, IDTIPOPEDIDO, VALORTOTAL, DATE_FORMAT(DATAENTREGA, '%Y-%m-%d') FROM PEDIDOS ORDER BY IDPEDIDO"));
            Assert.Equal(new[] { "7|10|2.00|75.25|5", "7|11|3.00|1.00|5", "8|12|1.00|9.90|6" },
                Sql("SELECT P.IDVENDEDOR, I.IDPRODUTO, I.QUANTIDADE, I.PRECO, I.IDEDICAO FROM ITENS_PEDIDOS I JOIN PEDIDOS P ON P.IDPEDIDO = I.IDPEDIDO ORDER BY I.IDPRODUTO"));
        }

        [Fact]
        public void GetPedidosAndGetItensPedidosListTheRows()
        {
            // Order 1 is created after order 2, yet both listings still show it first.
            AddPedido(1, new DateTime(2026, 12, 14, 8, 30, 0), 150.50m, 10);
            AddPedido(2, new DateTime(2026, 12, 13, 9, 0, 0), 20m, 11, 12);

            // Each row ends with "||", the last one included, and dates come back as dd/MM/yyyy
            // HH:mm:ss.
            Assert.Equal("1\t100\t7\t3\t1\t150.50\tRETIRA\t20/12/2026 00:00:00\te\tp\tf\t14/12/2026 08:30:00||" +
                "2\t100\t7\t3\t1\t20.00\tRETIRA\t20/12/2026 00:00:00\te\tp\tf\t13/12/2026 09:00:00||", Call("GetPedidos"));
            // One row per item, so order 2 contributes two rows.
            Assert.Equal("1\t10\t2.00\t75.25\t5||2\t11\t2.00\t75.25\t5||2\t12\t2.00\t75.25\t5||", Call("GetItensPedidos"));
        }

        [Fact]
        public void GetPedidosJsonGivesEachOrderItsOwnItems()
        {
            AddPedido(1, new DateTime(2026, 12, 14, 8, 30, 0), 150.50m, 10);
            AddPedido(2, new DateTime(2026, 12, 13, 9, 0, 0), 20m, 11, 12);

            // The JSON property names match those of Json_Pedido and Json_PedidoItem.
            JsonElement[] pedidos = JsonDocument.Parse(Call("GetPedidosJson")).RootElement.EnumerateArray().ToArray();

            Assert.Equal(2, pedidos.Length);
            Assert.Equal(150.50m, pedidos[0].GetProperty("ValorTotal").GetDecimal());
            Assert.Equal(new DateTime(2026, 12, 14, 8, 30, 0), pedidos[0].GetProperty("DataCriacao").GetDateTime());
            Assert.Equal(new DateTime(2026, 12, 20), pedidos[0].GetProperty("DataEntrega").GetDateTime());
            Assert.Equal(new[] { 10 }, pedidos[0].GetProperty("ListaPedidoItem").EnumerateArray().Select(i => i.GetProperty("IdProduto").GetInt32()));
            Assert.Equal(new[] { 11, 12 }, pedidos[1].GetProperty("ListaPedidoItem").EnumerateArray().Select(i => i.GetProperty("IdProduto").GetInt32()));
            Assert.Equal(75.25m, pedidos[1].GetProperty("ListaPedidoItem")[0].GetProperty("Preco").GetDecimal());
        }

        [Fact]
        public void VisitsAreStoredAndListed()
        {
            // Visits are joined with "&&&", each with client, seller, sale value, note and date. A
            // date given without a time comes back with 00:00:00, and "0" comes back as "0.00".
            Assert.Equal("true", Set("SetRegisterVisit", "100\t7\t10.50\tComprou\t13/12/2026 10:30:00&&&101\t7\t0\tFechado\t12/12/2026"));
            Assert.Equal("100\t7\t10.50\tComprou\t13/12/2026 10:30:00||101\t7\t0.00\tFechado\t12/12/2026 00:00:00||", Call("GetVisitas"));

            // A payload that ends with the separator is taken, and a visit that fails is reported.
            Assert.Equal("true", Set("SetRegisterVisit", "102\t7\t0\tx\t12/12/2026&&&"));
            // The first visit's date field is not a date, and that alone makes the answer false.
            Assert.Equal("false", Set("SetRegisterVisit", "103\t7\t0\tx\tsem data&&&104\t7\t0\tx\t12/12/2026"));
        }

        [Fact]
        public void SetJustificadosStoresTheLinesAfterTheFirstSegment()
        {
            // The first "&&&" segment is skipped; each later one holds client, justification code,
            // seller and date.
            Assert.Equal("true", Set("SetJustificados", "cabecalho&&&100\tJ1\t7\t13/12/2026&&&101\tJ2\t8\t14/12/2026"));
            Assert.Equal(new[] { "7|100|J1|13/12/2026", "8|101|J2|14/12/2026" }, Sql("SELECT CODVEND, CODCFO, CODJUST, DATA FROM ZAgendaJustifica ORDER BY CODCFO"));
            // The second line has only two fields.
            Assert.Equal("false", Set("SetJustificados", "cabecalho&&&102\tJ3&&&103\tJ4\t9\t15/12/2026"));
        }

        [Fact]
        public void DeletePedidosVelhosRemovesOrdersOlderThan30DaysWithTheirItems()
        {
            // At 31 and 29 days, the two orders sit one day on either side of the 30-day cutoff,
            // taken from the test machine's clock.
            AddPedido(1, DateTime.Now.AddDays(-31), 10m, 10, 11);
            AddPedido(2, DateTime.Now.AddDays(-29), 10m, 12);

            Assert.Equal("true", Call("DeletePedidosVelhos"));
            Assert.Equal(new[] { "2" }, Sql("SELECT IDPEDIDO FROM PEDIDOS"));
            Assert.Equal(new[] { "2|12" }, Sql("SELECT IDPEDIDO, IDPRODUTO FROM ITENS_PEDIDOS"));
        }

        [Fact]
        public void DeleteVisitasVelhasRemovesVisitsOlderThan3Days()
        {
            // Age is judged by DATACRIACAO: 4 and 2 days sit either side of 3, while DATAVISITA is
            // the present moment for both rows.
            Sql("INSERT INTO VISITAS (IDCLIENTE, IDVENDEDOR, VALORVENDA, OBSERVACAO, DATAVISITA, DATACRIACAO) VALUES (100, 7, 0, 'velha', NOW(), @p0), (101, 7, 0, 'nova', NOW(), @p1)",
                DateTime.Now.AddDays(-4), DateTime.Now.AddDays(-2));

            Assert.Equal("true", Call("DeleteVisitasVelhas"));
            Assert.Equal(new[] { "101" }, Sql("SELECT IDCLIENTE FROM VISITAS"));
        }

        [Fact]
        public void GetAgendaGivesTheSellersActiveClientsOfTheDaysDistricts()
        {
            AddAgenda();

            // Each client line ends with "&&&" and begins with its latest visit date, or an empty
            // field when it has none. C2's NULL columns come back as empty fields.
            Assert.Equal("10/12/2026 09:00:00\tC1\tPADARIA\tANA\t5555\tCIDADE A\tCENTRO\tRUA 1\t10\tLOJA&&&" +
                "\tC2\tMERCADO\t\t\tCIDADE A\tCENTRO\t\t\t&&&", Call("GetAgenda", ("codVend", "7"), ("diaSemana", "2")));
        }

        [Fact]
        public void GetAllAgendaFindsClientsByCodeAndByName()
        {
            AddAgenda();

            // Search type 1 matches the client code and finds C4 even though it is in NORTE; type
            // 2 matches part of the name, so "ERC" finds MERCADO.
            Assert.Equal("\tC4\tBAZAR\t\t\tCIDADE A\tNORTE\t\t\t&&&", Call("GetAllAgenda", ("codVend", "7"), ("textoPesquisa", "C4"), ("tpPesquisa", "1")));
            Assert.Equal("\tC2\tMERCADO\t\t\tCIDADE A\tCENTRO\t\t\t&&&", Call("GetAllAgenda", ("codVend", "7"), ("textoPesquisa", "ERC"), ("tpPesquisa", "2")));
        }

        [Fact]
        public void GetAllAgendaWithAnUnknownSearchTypeGivesNothingAndLogsTheError()
        {
            AddAgenda();

            // An unknown type gives an empty reply and leaves exactly one log row holding MySQL's
            // "SQL syntax" error text.
            Assert.Equal("", Call("GetAllAgenda", ("codVend", "7"), ("textoPesquisa", "C1"), ("tpPesquisa", "3")));
            Assert.Single(Sql("SELECT DESCRICAO FROM LOGS WHERE DESCRICAO LIKE '%SQL syntax%'"));
        }

        [Fact]
        public void AnOrderSentAgainWithin10MinutesIsNotStoredTwice()
        {
            string texto = Pedido("7", "20/12/2026", "10||75.25||2||5");

            // The repeat still answers true, yet only one order row is kept.
            Assert.Equal("true", Set("SetPedidos", texto));
            Assert.Equal("true", Set("SetPedidos", texto));
            Assert.Single(Sql("SELECT IDPEDIDO FROM PEDIDOS"));

            // Moving the creation time 11 minutes back puts the stored order outside the 10-minute
            // window, so the third send is stored.
            Sql("UPDATE PEDIDOS SET DATACRIACAO = @p0", DateTime.Now.AddMinutes(-11));
            Assert.Equal("true", Set("SetPedidos", texto));
            Assert.Equal(2, Sql("SELECT IDPEDIDO FROM PEDIDOS").Count);
        }

        [Fact]
        public void AnItemWithoutEditionGetsEdition0AndAnEmptyDeliveryDateBecomesToday()
        {
            // The item has three fields and no edition, and the delivery date is empty.
            Assert.Equal("true", Set("SetPedidos", Pedido("7", "", "10||75.25||2")));
            Assert.Equal(new[] { DateTime.Today.ToString("yyyy-MM-dd") }, Sql("SELECT DATE_FORMAT(DATAENTREGA, '%Y-%m-%d') FROM PEDIDOS"));
            Assert.Equal(new[] { "0" }, Sql("SELECT IDEDICAO FROM ITENS_PEDIDOS"));
        }

        [Fact]
        public void ABadOrderLineOrItemStoresNoneOfTheUpload()
        {
            // In the first payload the second order line has only three fields; in the second, the
            // first order's item has only two fields while the second order is complete. Both
            // payloads leave both tables empty.
            foreach (string texto in new[] { Pedido("7", "20/12/2026", "10||75.25||2||5") + "&&&8\t1\t100",
                Pedido("7", "20/12/2026", "10||75.25") + "&&&" + Pedido("8", "21/12/2026", "12||9.90||1||6") })
            {
                Assert.Equal("false", Set("SetPedidos", texto));
                Assert.Empty(Sql("SELECT IDPEDIDO FROM PEDIDOS"));
                Assert.Empty(Sql("SELECT IDPEDIDO FROM ITENS_PEDIDOS"));
            }
        }

        [Fact]
        public void ProductRules()
        {
            // A line with too few fields answers false and its error is logged.
            Assert.Equal("false", Set("SetProduct", "1\tCaderno\t12,50"));
            // The single short line leaves two log rows beginning with "Produtos-Erro:".
            Assert.Equal(2, Sql("SELECT DESCRICAO FROM LOGS WHERE DESCRICAO LIKE 'Produtos-Erro:%'").Count);

            // Products are keyed on product and edition, and the description is cut to 100 characters.
            string longa = new string('x', 120);
            // The third line repeats product 1 with edition 5, so it overwrites the first line's
            // row, with its 120-character name cut to 100 and price 3.00. Edition 6 keeps its own
            // row.
            Assert.Equal("true", Set("SetProduct", "1\tEd5\t1\t1\t1\t1\tP01\t5||1\tEd6\t2\t1\t1\t1\tP01\t6||1\t" + longa + "\t3\t1\t1\t1\tP01\t5"));
            Assert.Equal(new[] { "1|5|" + new string('x', 100) + "|3.00", "1|6|Ed6|2.00" }, Sql("SELECT IDPRODUTO, IDEDICAO, DESCRICAO, PRECO FROM PRODUTOS ORDER BY IDEDICAO"));
        }

        [Fact]
        public void AVisitNoteHoldingTheSeparatorIsJoinedTrimmedAndCut()
        {
            // The note holds "&&&", the separator used between visits.
            string nota = "  inicio&&&" + new string('y', 300);

            Assert.Equal("true", Set("SetRegisterVisit", "100\t7\t0\t" + nota + "\t13/12/2026"));
            // The expected note has the pieces around the separator joined with "-" and the
            // leading spaces trimmed, then is cut to 255 characters: "inicio-" (7 characters)
            // followed by 248 y's.
            Assert.Equal(new[] { ("inicio-" + new string('y', 300)).Substring(0, 255) }, Sql("SELECT OBSERVACAO FROM VISITAS"));
        }
    }
}

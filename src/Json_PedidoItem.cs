/*
 * Holds one order line as plain properties: its order, product, edition, quantity and price.
 */
namespace JsonFocoMobile
{
    public class Json_PedidoItem
    {
        public int IdPedido { get; set; }
        public int IdProduto { get; set; }
        public int IdEdicao { get; set; }
        public decimal Quantidade { get; set; }
        public decimal Preco { get; set; }
    }
}

/*
 * Holds one order's header fields and its item list as plain settable properties with no logic, so
 * a JSON serializer can write each property under its own name.
 */
using System;
using System.Collections.Generic;

namespace JsonFocoMobile
{
    public class Json_Pedido
    {
        public int IdPedido { get; set; }
        public int IdCliente { get; set; }
        public int IdVendedor { get; set; }
        public int IdCondpg { get; set; }
        public int IdTipoPedido { get; set; }
        public decimal ValorTotal { get; set; }
        public string TipoEntrega { get; set; }
        public string InfoEntrega { get; set; }
        public string InfoProducao { get; set; }
        public string InfoFaturamento { get; set; }
        public DateTime DataCriacao { get; set; }
        public DateTime DataEntrega { get; set; }
        /// <summary>
        /// No initializer, so this stays null until a caller assigns a list.
        /// </summary>
        public List<Json_PedidoItem> ListaPedidoItem { get; set; }
    }
}

/*
 * Turns any object into a JSON string through Newtonsoft.Json, either indented across lines or
 * compact on one line.
 */
using Newtonsoft.Json;

namespace UtilitiesBriroVia.ControleJson
{
    public static class SerializadorJson
    {
        public static string SerializarJson(object objeto, bool identado)
        {
            return JsonConvert.SerializeObject(objeto, identado ? Formatting.Indented : Formatting.None);
        }
    }
}

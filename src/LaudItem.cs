/*
 * An InstrumentoItem whose instrument data always comes from LaudPlugin.Laud.
 */
using UnityEngine;

namespace LaudMod
{
    /// <summary>
    /// Order 1000 runs its Unity callbacks after default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class LaudItem : InstrumentoItem
    {
        public override Instrumento Datos { get { return LaudPlugin.Laud; } }
    }
}

using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace BillyCommando
{
    // Keeps the item displays on the Commando's bones hidden while Billy is shown, and turns back
    // on only those it turned off.
    internal sealed class ItemDisplayHider
    {
        readonly List<Renderer> renderers = new List<Renderer>();
        readonly HashSet<Renderer> turnedOff = new HashSet<Renderer>();

        // Notes the renderers of every item display under the model.
        internal void Scan(Transform model)
        {
            renderers.Clear();
            foreach (var display in model.GetComponentsInChildren<ItemDisplay>(true))
                renderers.AddRange(display.GetComponentsInChildren<Renderer>(true));
        }

        internal void KeepHidden()
        {
            foreach (var r in renderers)
                if (r && r.enabled) { r.enabled = false; turnedOff.Add(r); }
        }

        internal void Restore()
        {
            foreach (var r in turnedOff)
                if (r) r.enabled = true;
            turnedOff.Clear();
        }
    }
}

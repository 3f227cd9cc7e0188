/*
 * Deactivates turns whose paired partner turn is missing or inactive, along with their
 * element-position records, so that paired turns end up active or inactive together. It repeats
 * full passes until one changes nothing, because deactivating a turn can orphan another turn
 * paired to it that the same pass already checked. The healed ids are logged once at the end.
 */
using System.Collections.Generic;
using System.Linq;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.Data
{
    public static class TurnPairReconciler
    {
        public static void Run()
        {
            var bm = BankManager.Instance;
            if (bm?.Turns == null || bm.ElementPositions == null) return;

            var healed = new List<string>();
            bool pass = true;
            while (pass)
            {
                pass = false;
                // Snapshot, since Deactivate changes the active set during the loop.
                foreach (var turn in bm.Turns.GetActive().ToList())
                {
                    string pairedId = bm.ElementPositions.Get(turn.id)?.paired_turn_id;
                    if (string.IsNullOrEmpty(pairedId)) continue;
                    var partner = bm.Turns.Get(pairedId);
                    if (partner != null && partner.active) continue;
                    bm.Turns.Deactivate(turn.id);
                    bm.ElementPositions.Deactivate(turn.id);
                    healed.Add(turn.id + "→" + pairedId);
                    pass = true;
                }
            }

            if (healed.Count > 0)
                Debug.LogWarning(
                    $"[TurnPairReconciler] Healed {healed.Count} half-deleted turn pair(s): "
                    + string.Join(", ", healed) + " — stragglers deactivated to match their partners.");
        }
    }
}

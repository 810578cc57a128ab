// Stands in for the House Builder mod (HoldTheFort): its Building's placement check, which the
// mod's Plots gate patches by name.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HoldTheFort
{
    public class Building
    {
        // True when there is ground under the spot to build on; otherwise false with the reason.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Aim(ref Vector3 pos, ref string problem)
        {
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 10f))
            {
                pos.y = hit.point.y;
                return true;
            }
            problem = "Nothing to build on here.";
            return false;
        }
    }
}

using System.Collections;
using UnityEngine;

namespace MiroRo.Analytics
{
    /// <summary>
    /// The analytics pulse GameManager starts on a normal launch: at the end of each frame it
    /// takes the screen picture an action asked for (ScreenRing). It sends nothing anywhere;
    /// feedback is the only thing that carries the trail and pictures off the machine, and only
    /// when the user sends it.
    /// </summary>
    public class PulseRunner : MonoBehaviour
    {
        private IEnumerator Start()
        {
            var endOfFrame = new WaitForEndOfFrame();
            while (true)
            {
                yield return endOfFrame;
                ScreenRing.TakePending();
            }
        }
    }
}

/*
 * Defines four private modes, usable only inside the ValleyGame controller class.
 */
using UnityEngine;

namespace Albefen
{
    public sealed partial class ValleyGame : MonoBehaviour
    {
        private enum Mode
        {
            Title,
            Field,
            Panel,
            Battle
        }
    }
}

/*
 * A message is translated and escaped, then revealed by a fractional character count that Update
 * advances and re-renders each frame. The unrevealed tail is kept in the text inside a fully
 * transparent colour tag. Play starts from the first letter, while Show and Finish jump straight
 * to the end. The next arrow appears only when the caller asked for it and typing has stopped.
 * Bind must run before Play, Show or Finish.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Albefen
{
    /// <summary>Reveals a message one character at a time, with a blip every few letters, and lets
    /// the caller finish the line at once.</summary>
    internal sealed class ValleyTypewriter : MonoBehaviour
    {
        public static float LettersPerSecond = 60f;

        private Text text;
        private GameObject arrow;
        private string full = "";
        /// <summary>
        /// Kept fractional so that small frame steps at low rates still add up.
        /// </summary>
        private float shown;
        private bool arrowAfter;

        public System.Action Blip;

        public bool Typing => shown < full.Length;

        public void Bind(Text box, GameObject nextArrow)
        {
            text = box;
            arrow = nextArrow;
            text.supportRichText = true;
            if (text is ValleyLabel label)
            {
                label.verbatim = true; // the reveal's hidden colour tag must survive intact
            }
        }

        public void Play(string message, bool showArrow)
        {
            // Translation runs before escaping, so lookups see the message's original characters.
            full = Escape(ValleyText.T(message));
            // A rate of zero or less shows the whole message at once.
            shown = LettersPerSecond <= 0 ? full.Length : 0;
            arrowAfter = showArrow;
            Render();
        }

        public void Show(string message, bool showArrow)
        {
            full = Escape(ValleyText.T(message));
            shown = full.Length;
            arrowAfter = showArrow;
            Render();
        }

        public void Finish()
        {
            shown = full.Length;
            Render();
        }

        private void Update()
        {
            if (!Typing)
            {
                return;
            }

            var before = (int)shown;
            shown = Mathf.Min(full.Length, shown + Time.unscaledDeltaTime * LettersPerSecond);
            // A blip plays when the count crosses a multiple of three onto a non-space character.
            // Going from 5 to 6 gives 5/3 = 1 and 6/3 = 2, so it blips unless full[6] is a space.
            // At 60 letters per second and 60 fps, that is every third frame.
            if ((int)shown / 3 != before / 3 && (int)shown < full.Length && full[(int)shown] != ' ')
            {
                Blip?.Invoke();
            }

            Render();
        }

        private void Render()
        {
            var head = (int)shown;
            // The rest stays layed out but invisible, so the box does not reflow as it types.
            text.text = head >= full.Length
                ? full
                : full.Substring(0, head) + "<color=#00000000>" + full.Substring(head) + "</color>";
            // The arrow stays hidden while typing, even when the caller asked for it.
            arrow.SetActive(arrowAfter && !Typing);
        }

        /// <summary>A '&lt;' left in a message would be read as the start of a rich-text tag. Swapping
        /// it for a look-alike chevron keeps the text intact and still prints an angle.</summary>
        private static string Escape(string message) => message.Replace("<", "‹");
    }
}

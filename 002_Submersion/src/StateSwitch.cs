using Newtonsoft.Json.Linq;
using UnityEngine;
using Submersion.Model.Puzzles;

namespace Submersion
{
    /// Montre un état plutôt qu'un autre selon un drapeau du chapitre : les
    /// arches du carré d'embarquement s'ouvrent quand les consoles ont
    /// répondu.
    public sealed class StateSwitch : MonoBehaviour
    {
        /// L'expression, en JSON, évaluée sur les drapeaux du chapitre.
        public string Condition;
        JToken parsed;

        void Awake()
        {
            // Parsed once; a later change to Condition is not seen. Malformed JSON makes
            // JToken.Parse throw here.
            parsed = string.IsNullOrEmpty(Condition) ? null : JToken.Parse(Condition);
        }

        public GameObject[] Show = new GameObject[0];
        public GameObject[] Hide = new GameObject[0];
        public DeviceView[] Views = new DeviceView[0];

        /// <summary>
        /// -1 matches neither result, so the first ready frame always applies.
        /// </summary>
        int state = -1;

        void Update()
        {
            var net = ChapterNet.Instance;
            if (net == null || !net.Ready || parsed == null)
            {
                return;
            }
            // Objects are only touched when the result changes, so something toggled elsewhere in
            // between is not put back.
            int current = Expr.True(parsed, net.Get) ? 1 : 0;
            if (current == state)
            {
                return;
            }
            state = current;
            Apply(current == 1);
        }

        /// <summary>
        /// Calling this directly leaves state unchanged, so Update reapplies the condition on the
        /// next frame only if the result then differs.
        /// </summary>
        public void Apply(bool on)
        {
            foreach (var g in Show)
            {
                if (g != null)
                {
                    g.SetActive(on);
                }
            }
            foreach (var g in Hide)
            {
                if (g != null)
                {
                    g.SetActive(!on);
                }
            }
            foreach (var view in Views)
            {
                if (view != null)
                {
                    // Les vues d'écran suivent l'état, allumées avec lui.
                    view.enabled = on;
                }
            }
        }
    }
}

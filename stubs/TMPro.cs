// Stand-in for TextMesh Pro's text component: the text a screen shows.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = string.Empty;
    }
}

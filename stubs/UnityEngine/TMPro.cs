// Stand-in for TextMeshPro (TMPro): the text and input field members the client's scripts call. No rendering.
using System;
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : Component
    {
        public string text = "";
        public Color color = Color.white;
    }

    // onSelect and onDeselect are what a scene wires to the scripts' handlers; EventSystem raises them.
    public class TMP_InputField : Component
    {
        public string text = "";
        public Action onSelect, onDeselect;
    }
}

// Stand-in for TextMesh Pro (TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_InputField): only what Cartografo calls.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string conteudo = "";
        public virtual string text { get => conteudo; set => conteudo = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    // Activating selects the field in the EventSystem and focuses it; losing the selection unfocuses it.
    public class TMP_InputField : Selectable
    {
        private string conteudo = "";
        public string text
        {
            get => conteudo;
            set { conteudo = value ?? ""; if (textComponent != null) textComponent.text = conteudo; }
        }
        public TMP_Text textComponent { get; set; }
        public bool isFocused { get; private set; }

        public void ActivateInputField()
        {
            if (UnityEngine.EventSystems.EventSystem.current == null) return;
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject);
            // Focus is set at once here, while TextMesh Pro's ActivateInputField only flags the
            // field and focuses it on its next LateUpdate.
            isFocused = true;
        }

        public void DeactivateInputField() => isFocused = false;

        internal override void SelecaoMudou(bool agora)
        {
            base.SelecaoMudou(agora);
            if (!agora) DeactivateInputField();
        }
    }
}

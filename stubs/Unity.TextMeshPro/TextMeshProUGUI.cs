// Stand-in for TextMesh Pro (Unity.TextMeshPro): a text component holding its string.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = string.Empty;
    }
}

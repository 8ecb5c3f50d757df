// Stand-in for TextMesh Pro's TMP_Text: a behaviour holding its text.
namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}

// Stand-in for Unity's TMPro.TextMeshProUGUI: TextMesh Pro text on a UI canvas.
namespace TMPro
{
	public class TextMeshProUGUI : TMP_Text
	{
	}
}

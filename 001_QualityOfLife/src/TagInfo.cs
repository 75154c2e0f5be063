using UnityEngine;

namespace QualityOfLife;

// One player tag: its label, badge colour and the hint of its button.
internal class TagInfo
{
    public string Label;
    public Color Color;
    public string Hint;
}

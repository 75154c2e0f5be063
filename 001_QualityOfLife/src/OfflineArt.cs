using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    // The art of the OFFLINE TEST play-menu tile, drawn into the copied tile's images container.
    internal static class OfflineArt
    {
        // True once the art is in place; the caller then hides the copied pictures.
        public static bool Build(RectTransform images)
        {
            if (images == null) return false;
            Image icon = UIKit.Image(images, "QolOfflineArt", PixelArt.QolIcon(), Color.white, false);
            icon.preserveAspect = true;
            UIKit.Stretch(icon.rectTransform, 24f, 24f, 24f, 24f);
            return true;
        }
    }
}

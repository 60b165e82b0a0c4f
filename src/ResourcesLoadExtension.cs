/*
 * Sets an Image's sprite from a path through the cached Resources.Load. When the ratio of the
 * sprite's width to its height differs from the image rect's by more than 0.01, it adds or updates
 * an AspectRatioFitter with the sprite's ratio. An empty path clears the sprite; a failed load
 * leaves the current sprite in place.
 */
using UnityEngine;
using UnityEngine.UI;

public static class ResourcesLoadExtension
{
    public static Sprite LoadImage(this Image image, string path, bool setAspect = true)
    {
        if (string.IsNullOrEmpty(path))
        {
            image.sprite = null;
            return null;
        }

        var img = Resources.Load<Sprite>(path);
        if (img != null)
        {
            image.sprite = img;
            if (setAspect)
            {
                // For example, a 100x100 rect (ratio 1) with a 200x100 sprite (ratio 2) differs by
                // 1, so aspectRatio becomes 2; a fitter that already exists keeps its own mode.
                if (Mathf.Abs(image.rectTransform.rect.width / image.rectTransform.rect.height - img.rect.width / img.rect.height) > 0.01f)
                {
                    var aspect = image.GetComponent<AspectRatioFitter>();
                    if (aspect == null)
                    {
                        aspect = image.AddComponent<AspectRatioFitter>();
                        aspect.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                    }

                    aspect.aspectRatio = img.rect.width / img.rect.height;
                }
            }
            return img;
        }
        else
        {
            return null;
        }
    }
}

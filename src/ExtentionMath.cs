/*
 * Computes a signed angle difference wrapped to the range -180 to 180.
 */
using UnityEngine;

public class ExtentionMath {
    /// <summary>
    /// 求两个角度之间的相差
    /// </summary>
    /// <param name="newAngle"></param>
    /// <param name="oldAngle"></param>
    /// <returns></returns>
    public static float DeltaAngle(float newAngle, float oldAngle) {
        // For new 10 and old 350: -340 % 360 is -340, plus 540 is 200, % 360 is 200, and minus 180
        // gives 20.
        float v = ((newAngle - oldAngle) % 360 + 180 + 360) % 360 - 180;
        if (Mathf.Abs(v) > 180) {
            Debug.LogError(v);
        }

        return v;
    }
}

/*
 * Component whose serialized array keeps references to Unity objects.
 */
using UnityEngine;

public class BigAsset : MonoBehaviour {
    public Object[] asset;
}

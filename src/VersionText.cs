/*
 * At Start, shows Application.version in the sibling Text, passed through format when set.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class VersionText : UIBehaviour {
    public string format = string.Empty;

    protected override void Start() {
        base.Start();
        // Format "v{0}" with version 1.2 shows v1.2.
        GetComponent<Text>().text = string.IsNullOrEmpty(format)
            ? Application.version
            : string.Format(format, Application.version);
    }
}

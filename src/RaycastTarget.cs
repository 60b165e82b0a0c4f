/*
 * Invisible UI graphic that only catches raycasts: it is clear, builds an empty mesh and skips
 * material updates.
 */
using UnityEngine;
using UnityEngine.UI;

public class RaycastTarget : Graphic
{
    protected override void Awake()
    {
        base.Awake();
        this.color = Color.clear;
        this.raycastTarget = true;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
    }

    protected override void UpdateMaterial()
    {

    }
}

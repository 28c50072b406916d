using UnityEngine;

namespace OmniTool;

/// <summary>Puts the tool at a good rotation, position and size. Which layout applies depends on whether the tool is held.</summary>
public class OmniModel : MonoBehaviour
{
    public Quaternion baseRot = Quaternion.identity;
    public float baseScale = 1f;
    public Vector3 basePos;
    public bool held; // true while held, false otherwise

    private void Awake()
    {
        // Uses the field values as they are at Awake. Changing held later needs another Apply
        // call.
        Apply();
    }

    public void Apply()
    {
        Vector3 rot = held ? Model.HeldRot.Value : Model.DropRot.Value;
        float scale = held ? Model.HeldScale.Value : Model.DropScale.Value;
        Vector3 off = held ? Model.HeldOffset.Value : Model.DropOffset.Value;
        // The configured rotation is applied after the base rotation, in the base's local frame.
        transform.localRotation = baseRot * Quaternion.Euler(rot);
        // Scale is floored at 0.01, so a zero or negative setting never collapses or mirrors the
        // model.
        transform.localScale = Vector3.one * baseScale * Mathf.Max(0.01f, scale);
        transform.localPosition = basePos + off;
    }
}

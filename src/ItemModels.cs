using UnityEngine;

namespace Seelenanker;

/// <summary>
/// Gives each cloned item prefab a tint of its own, so it can't be taken for the vanilla item it was
/// cloned from. The materials are replaced by tinted copies, so the vanilla prefab keeps its colours.
/// </summary>
internal static class ItemModels
{
    internal static void Apply(GameObject prefab, bool anchor, bool brew, bool broken)
    {
        // The anchor takes the soul colour of the hover text, darker when broken; Eir's Breath takes
        // the violet of the revival effects.
        Color tint = anchor ? (broken ? new Color(0.22f, 0.44f, 0.4f) : new Color(0.44f, 0.89f, 0.8f))
            : brew ? new Color(0.85f, 0.55f, 0.2f) : new Color(0.68f, 0.42f, 1f);
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                materials[i] = new Material(materials[i]) { color = tint };
            renderer.sharedMaterials = materials;
        }
    }
}

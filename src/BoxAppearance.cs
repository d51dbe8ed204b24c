/*
 * Draws a client-side seal over a strongbox lid and swaps the open and closed lids to match the
 * box's synced encounter state. Awake builds a hexagon rune from line renderers and adds a point
 * light, placed above the closed lid's highest point. LateUpdate then recolours and scales the
 * seal each frame from the encounter's phase, identification and grade. Play is a static entry
 * point: it finds the loaded box by site key, starts a half-second flash or marks the box opened,
 * and spawns local one-shot effect prefabs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PovStrongboxes;

internal sealed class BoxAppearance : MonoBehaviour
{
    private static Material runeMaterial;
    private static readonly Color32[] Colors =
    {
        new(194,182,152,255), new(86,155,237,255), new(244,189,73,255), new(247,126,40,255)
    };
    private StrongboxObject box;
    private GameObject lidOpen, lidClosed, seal;
    private LineRenderer[] strokes, halos;
    private Light sealLight;
    private float flashUntil;
    private bool revealedOpening;

    private void Awake()
    {
        // Headless servers skip all visual setup, which leaves box null, so LateUpdate returns at
        // once.
        if (Jotunn.Managers.GUIManager.IsHeadless()) return;
        box = GetComponent<StrongboxObject>();
        var parts = GetComponentsInChildren<Transform>(true);
        lidOpen = parts.FirstOrDefault(part => part.name == "privatechesttop_open")?.gameObject;
        lidClosed = parts.FirstOrDefault(part => part.name == "privatechesttop_closed")?.gameObject;
        var lidFilter = lidClosed == null ? null : lidClosed.GetComponent<MeshFilter>();
        if (lidFilter == null || lidFilter.sharedMesh == null) return;
        var bounds = lidFilter.sharedMesh.bounds;
        float top = float.NegativeInfinity;
        // Takes all eight corners of the lid mesh's bounds into the box's local space and keeps
        // the highest y. This way a rotated or scaled lid still puts the seal on its true top.
        foreach (float x in new[] { bounds.min.x, bounds.max.x })
        foreach (float y in new[] { bounds.min.y, bounds.max.y })
        foreach (float z in new[] { bounds.min.z, bounds.max.z })
            top = Mathf.Max(top, transform.InverseTransformPoint(lidFilter.transform.TransformPoint(new Vector3(x, y, z))).y);
        var local = transform.InverseTransformPoint(lidFilter.transform.TransformPoint(bounds.center));
        // Lifts the seal 0.035 units above that top so it does not clip into the lid.
        local.y = top + 0.035f;
        seal = new GameObject("StrongboxSeal");
        seal.transform.SetParent(transform, false);
        seal.transform.localPosition = local;
        // The material is static and shared by every box. If the shader is missing, the seal
        // object exists but has no strokes, so LateUpdate never shows it.
        if (runeMaterial == null)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            runeMaterial = new Material(shader) { name = "Strongbox Rune" };
        }
        var ring = new List<Vector3>();
        // Six points at 60-degree steps on a 0.205 radius form the hexagon outline.
        for (int i = 0; i < 6; i++)
        {
            float angle = Mathf.PI * i / 3f;
            ring.Add(new Vector3(0.205f * Mathf.Cos(angle), 0f, 0.205f * Mathf.Sin(angle)));
        }
        var down = new[] { new Vector3(0f, 0f, -0.14f), new Vector3(0f, 0f, 0.14f) };
        var up = new[] { new Vector3(-0.107f, 0f, 0.097f), new Vector3(0f, 0f, -0.010f), new Vector3(0.107f, 0f, 0.097f) };
        // Each shape is drawn twice: as a wide, fainter halo and as a narrow stroke. LateUpdate
        // recolours both.
        halos = new[] { Line(ring.ToArray(), true, 0.058f), Line(down, false, 0.065f), Line(up, false, 0.065f) };
        strokes = new[] { Line(ring.ToArray(), true, 0.022f), Line(down, false, 0.027f), Line(up, false, 0.027f) };
        var lightObject = new GameObject("SealLight");
        lightObject.transform.SetParent(seal.transform, false);
        lightObject.transform.localPosition = Vector3.up * 0.25f;
        sealLight = lightObject.AddComponent<Light>();
        sealLight.type = LightType.Point;
        sealLight.shadows = LightShadows.None;
        sealLight.range = 2.2f;
        seal.SetActive(false);
    }

    private LineRenderer Line(Vector3[] points, bool loop, float width)
    {
        var strokeObject = new GameObject("SealStroke");
        strokeObject.transform.SetParent(seal.transform, false);
        var renderer = strokeObject.AddComponent<LineRenderer>();
        renderer.useWorldSpace = false;
        renderer.sharedMaterial = runeMaterial;
        renderer.widthMultiplier = width;
        renderer.numCornerVertices = 2;
        renderer.alignment = LineAlignment.TransformZ;
        strokeObject.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        renderer.positionCount = points.Length;
        renderer.loop = loop;
        // Points are authored in the XZ plane but passed in as XY. The 90-degree X rotation then
        // tips that plane flat again, and TransformZ alignment keeps the line width within it.
        renderer.SetPositions(points.Select(point => new Vector3(point.x, point.z, 0f)).ToArray());
        return renderer;
    }

    private void LateUpdate()
    {
        var data = box == null ? null : box.Data;
        if (data == null) return;
        var encounter = box.VisualState;
        if (encounter == null) return;
        // Once Play has shown the opening, the lid stays open locally even before the synced state
        // reports delivery.
        bool delivered = revealedOpening || Boxes.Delivered(data, encounter);
        Toggle(lidOpen, delivered);
        Toggle(lidClosed, !delivered);
        // The seal shows while scanning or fighting. Otherwise it shows only while the box is both
        // unidentified and undelivered.
        bool visible = encounter.Phase == Phase.Scanning || encounter.Phase == Phase.Fighting ||
                       (!encounter.Identified && !delivered);
        Toggle(seal, visible && strokes != null);
        if (!visible || strokes == null) return;
        // Flash falls from 1 to 0 over the half second after activation. For example, 0.25 s in,
        // 0.25 times 2 gives 0.5.
        float flash = Mathf.Clamp01((flashUntil - Time.unscaledTime) * 2f);
        // Grade indexes the four-entry palette, so it must be between 0 and 3. Unidentified boxes
        // use grey instead.
        var grade = (Color)(encounter.Identified ? Colors[(int)encounter.Grade] : new Color32(119, 124, 134, 255));
        var stroke = Color.Lerp(grade, Color.white, (encounter.Identified ? 0.18f : 0.03f) + 0.74f * flash);
        var halo = new Color(grade.r, grade.g, grade.b, (encounter.Identified ? 0.3f : 0.12f) + 0.35f * flash);
        seal.transform.localScale = Vector3.one * (1f + 0.28f * flash);
        foreach (var line in halos) line.startColor = line.endColor = halo;
        foreach (var line in strokes) line.startColor = line.endColor = stroke;
        sealLight.color = grade;
        sealLight.intensity = (encounter.Identified ? 0.75f : 0.18f) + 2.4f * flash;
    }

    private static void Toggle(GameObject item, bool value)
    {
        if (item != null && item.activeSelf != value) item.SetActive(value);
    }

    internal static void Play(string effect, string site, Vector3 position, IEnumerable<Vector3> defenders)
    {
        var box = Boxes.Loaded.FirstOrDefault(candidate => candidate != null && candidate.Data?.GetString(Boxes.SiteKey, "") == site);
        var appearance = box == null ? null : box.GetComponent<BoxAppearance>();
        // The activate branch has no return, so it also falls through to the wave sound and to a
        // spawn effect at every defender position.
        if (effect == "activate")
        {
            if (appearance != null) appearance.flashUntil = Time.unscaledTime + 0.5f;
            Spawn("fx_guardstone_activate", position + Vector3.up * 0.55f);
        }
        else if (effect == "unseal")
        {
            Spawn("fx_guardstone_deactivate", position + Vector3.up * 0.6f);
            return;
        }
        else if (effect == "open")
        {
            if (appearance != null) appearance.revealedOpening = true;
            Spawn("sfx_chest_open", position);
            return;
        }
        else if (effect != "wave") return;
        Spawn("sfx_spawn", position);
        foreach (var defender in defenders) Spawn("vfx_spawn", defender);
    }

    private static void Spawn(string resource, Vector3 position)
    {
        var prefab = ZNetScene.instance?.GetPrefab(resource);
        if (prefab == null) prefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(resource);
        if (prefab == null) return;
        // Forcing ZNetView init off makes the spawned effect a purely local object, which is
        // destroyed after 8 seconds. The finally block restores the previous flag even if
        // Instantiate throws.
        bool previous = ZNetView.m_forceDisableInit;
        try
        {
            ZNetView.m_forceDisableInit = true;
            Object.Destroy(Object.Instantiate(prefab, position, Quaternion.identity), 8f);
        }
        finally { ZNetView.m_forceDisableInit = previous; }
    }
}

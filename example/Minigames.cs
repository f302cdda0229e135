// The eight minigame templates (prefabs in Unity), built under an inactive holder. A standard
// template holds one set of objects around the table's centre; a mirrored one holds the same set
// twice, under two MirroredChildObjects (hand Left and hand Right) that point at each other, each
// set on its own side of the table's centre, so that the two sides' children pair by index.
using System;
using Leap.Unity.Interaction;
using UnityEngine;

public static class Minigames
{
    public static void Build(GameManager game, Transform holder)
    {
        game.mirrorAndObjects_Game_FreeTemplate_Standard = Standard("Free_Standard", holder, Free);
        game.mirrorAndObjects_Game_FreeyTemplate_Mirrored = Mirrored("Free_Mirrored", holder, Free);
        game.mirrorAndObjects_Game_BuzzersTemplate_Standard = Standard("Buzzers_Standard", holder, Buzzers);
        game.mirrorAndObjects_Game_BuzzersTemplate_Mirrored = Mirrored("Buzzers_Mirrored", holder, Buzzers);
        game.mirrorAndObjects_Game_SlotsTemplate_Standard = Standard("Slots_Standard", holder, Slots);
        game.mirrorAndObjects_Game_SlotsTemplate_Mirrored = Mirrored("Slots_Mirrored", holder, Slots);
        game.mirrorAndObjects_Game_ShapesTemplate_Standard = Standard("Shapes_Standard", holder, Shapes);
        game.mirrorAndObjects_Game_ShapesTemplate_Mirrored = Mirrored("Shapes_Mirrored", holder, Shapes);
    }

    /// <summary>Builds one side's set under parent: x is mirrored by side, names take the prefix.</summary>
    private delegate void Contents(Transform parent, float side, string prefix);

    private static GameObject Standard(string name, Transform holder, Contents contents)
    {
        var root = Scene.Make(name, holder);
        contents(root.transform, 1, "");
        if (contents == Free) Spawner(root.transform, root.transform.Find("Cube"));
        return root;
    }

    private static GameObject Mirrored(string name, Transform holder, Contents contents)
    {
        var root = Scene.Make(name, holder);
        var left = Scene.Make("Left", root.transform).AddComponent<MirroredChildObjects>();
        var right = Scene.Make("Right", root.transform).AddComponent<MirroredChildObjects>();
        left.hand = Hand.Left;
        right.hand = Hand.Right;
        left.mirrored = right;
        right.mirrored = left;
        contents(left.transform, -1, "Left");
        contents(right.transform, 1, "Right");
        for (int i = 0; i < left.transform.childCount; i++)
            if (left.transform.GetChild(i).GetComponent<InteractableBuzzer>() is InteractableBuzzer buzzer)
            {
                var twin = right.transform.GetChild(i).GetComponent<InteractableBuzzer>();
                buzzer.mirrorFrom = twin;
                twin.mirrorFrom = buzzer;
            }
        if (contents == Free) Spawner(root.transform, right.transform.Find("RightCube"));
        return root;
    }

    private static Vector3 At(float side, float x, float z) => new Vector3(side * x, 0.03f, z);

    private static Material Colour(string name, Color color) => new Material(name) { color = color };

    /// <summary>A graspable object: a unit box scaled to size, with a rigid body and a renderer.</summary>
    private static GameObject Graspable(Transform parent, string name, Vector3 position, float size, Color color)
    {
        var go = Scene.Make(name, parent, position, typeof(BoxCollider), typeof(Rigidbody), typeof(InteractionBehaviour), typeof(RespawnableObject));
        go.transform.localScale = Vector3.one * size;
        go.AddComponent<Renderer>().sharedMaterial = Colour(name, color);
        return go;
    }

    private static void Free(Transform parent, float side, string prefix)
    {
        Graspable(parent, prefix + "Cube", At(side, 0.15f, 0), 0.05f, new Color(0.9f, 0.3f, 0.2f));
        Graspable(parent, prefix + "Cylinder", At(side, 0.25f, 0.08f), 0.05f, new Color(0.2f, 0.6f, 0.9f));
        Graspable(parent, prefix + "Sphere", At(side, 0.25f, -0.08f), 0.05f, new Color(0.9f, 0.8f, 0.2f));
    }

    private static void Spawner(Transform root, Transform objectToSpawn)
    {
        var spawner = Scene.Make("Spawner", root, new Vector3(0, 0.1f, 0.2f)).AddComponent<SpawnObjectAtPosition>();
        spawner.objectToSpawn = objectToSpawn;
        spawner.spawnPoint = Scene.Make("SpawnPoint", spawner.transform, new Vector3(0, 0.05f, 0)).transform;
    }

    private static void Buzzers(Transform parent, float side, string prefix)
    {
        Color[] colors = { new Color(0.9f, 0.1f, 0.1f), new Color(0.1f, 0.8f, 0.2f), new Color(0.1f, 0.3f, 0.9f) };
        for (int i = 0; i < colors.Length; i++)
        {
            var go = Scene.Make(prefix + "Buzzer" + (i + 1), parent, At(side, 0.15f, (i - 1) * 0.12f), typeof(BoxCollider));
            var trigger = go.GetComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(0.08f, 0.04f, 0.08f);
            var buzzer = go.AddComponent<InteractableBuzzer>();
            buzzer.material = Colour("Buzzer" + (i + 1), colors[i]);
            buzzer.baseRenderer = Scene.Make("Base", go.transform).AddComponent<Renderer>();
            buzzer.buttonPivot = Scene.Make("ButtonPivot", go.transform).transform;
            buzzer.buttonRenderer = Scene.Make("Button", buzzer.buttonPivot).AddComponent<Renderer>();
            buzzer.light = Scene.Make("Light", go.transform, new Vector3(0, 0.05f, 0), typeof(Light)).GetComponent<Light>();
        }
    }

    /// <summary>Objects that snap into their slots; slots follow the objects among the children.</summary>
    private static void Slottables(Transform parent, float side, string prefix, (string name, float size, Vector3 from, Vector3 slot)[] items)
    {
        var objects = Array.ConvertAll(items, item => Graspable(parent, prefix + item.name, At(side, item.from.x, item.from.z), item.size, new Color(0.8f, 0.5f, 0.2f)));
        for (int i = 0; i < items.Length; i++)
        {
            var slot = Scene.Make(prefix + items[i].name + "Slot", parent, At(side, items[i].slot.x, items[i].slot.z));
            slot.AddComponent<Renderer>().sharedMaterial = Colour("Slot", new Color(0.3f, 0.3f, 0.3f));
            objects[i].AddComponent<SlottableObject>().slot = slot.transform;
        }
    }

    private static void Slots(Transform parent, float side, string prefix) => Slottables(parent, side, prefix, new[]
    {
        ("Block1", 0.05f, new Vector3(0.12f, 0, 0.1f), new Vector3(0.12f, 0, -0.1f)),
        ("Block2", 0.05f, new Vector3(0.24f, 0, 0.1f), new Vector3(0.24f, 0, -0.1f)),
    });

    private static void Shapes(Transform parent, float side, string prefix) => Slottables(parent, side, prefix, new[]
    {
        ("Star", 0.06f, new Vector3(0.12f, 0, -0.1f), new Vector3(0.28f, 0, 0.1f)),
        ("Moon", 0.04f, new Vector3(0.2f, 0, -0.1f), new Vector3(0.2f, 0, 0.1f)),
        ("Heart", 0.05f, new Vector3(0.28f, 0, -0.1f), new Vector3(0.12f, 0, 0.1f)),
    });
}

// The eight minigame templates (prefabs in Unity), built under an inactive holder.
using UnityEngine;

public static class Minigames
{
    public static void Build(GameManager game, Transform holder)
    {
        game.mirrorAndObjects_Game_FreeTemplate_Standard = Scene.Make("Free_Standard", holder);
        game.mirrorAndObjects_Game_FreeyTemplate_Mirrored = Scene.Make("Free_Mirrored", holder);
        game.mirrorAndObjects_Game_BuzzersTemplate_Standard = Scene.Make("Buzzers_Standard", holder);
        game.mirrorAndObjects_Game_BuzzersTemplate_Mirrored = Scene.Make("Buzzers_Mirrored", holder);
        game.mirrorAndObjects_Game_SlotsTemplate_Standard = Scene.Make("Slots_Standard", holder);
        game.mirrorAndObjects_Game_SlotsTemplate_Mirrored = Scene.Make("Slots_Mirrored", holder);
        game.mirrorAndObjects_Game_ShapesTemplate_Standard = Scene.Make("Shapes_Standard", holder);
        game.mirrorAndObjects_Game_ShapesTemplate_Mirrored = Scene.Make("Shapes_Mirrored", holder);
    }
}

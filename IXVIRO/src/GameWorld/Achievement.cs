/*
 * Achievements each hold a name, an unlocked flag, a hidden flag and a predicate over the game
 * scene. The game polls Update with the scene, and while the achievement is locked it runs the
 * predicate and unlocks once it returns true. Unlocking sets the flag and reports the name to
 * SteamManager.Achieve. When Main.Achievements exists, it also builds a full-screen prompt and
 * adds it to that holder's prompts list. The prompt shows the achievement's sprite, its translated
 * name, a description with reformatted figures and, when entity is set, a vehicle line and a hover
 * tooltip.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld;
public class Achievement
{
    public string Name { get; private set; }
    public bool Unlocked { get; private set; }
    public bool Hidden { get; private set; }
    /// <summary>
    /// The display name comes from Localization.GetTasks, while both descriptions come from
    /// Localization.GetInfo under the same Name key.
    /// </summary>
    public string Translated_name
    {
        get
        {
            return Localization.GetTasks(Name);
        }
    }
    /// <summary>
    /// A hidden achievement shows the shared "ach_hidden" text until it is unlocked. This property
    /// does not apply the figure reformatting that GetDescription does.
    /// </summary>
    public string Description
    {
        get
        {
            if (Hidden && !Unlocked)
            {
                return Localization.GetInfo("ach_hidden");
            }
            return Localization.GetInfo(Name);
        }
    }

    /// <summary>
    /// The predicate is evaluated on every Update call until it first returns true, and never again
    /// after that.
    /// </summary>
    private Func<GameScene, bool> condition;

    /// <summary>
    /// This field is optional. When it is set, the prompt appends a coloured "is_unlocked" line
    /// naming the vehicle and shows the vehicle tooltip when the mouse rests on the panel.
    /// </summary>
    public IXVIRO.Data.Entities.VehicleBaseEntity entity;

    public Achievement(string name, Func<GameScene, bool> condition, bool hidden = false)
    {
        Name = name;
        Unlocked = false;
        Hidden = hidden;
        this.condition = condition;
    }

    /// <summary>
    /// Returns true only on the call that performs the unlock, so a caller can react exactly once.
    /// An achievement that is already unlocked skips the predicate and returns false.
    /// </summary>
    public bool Update(GameScene scene)
    {
        if (!Unlocked)
        {
            if (condition(scene))
            {
                Unlock();
                return true;
            }
        }
        return false;
    }
    public void SetLocked()
    {
        Unlocked = false;
    }
    /// <summary>
    /// Sets the unlocked flag without the Steam call or the prompt. Unlock builds on it, and it can
    /// also mark an achievement as already earned without announcing it.
    /// </summary>
    public void Invalidate()
    {
        Unlocked = true;
    }
    public void Unlock()
    {
        Invalidate();
        SteamManager.Achieve(Name);
        // The prompt is pushed onto Main.Achievements.prompts, so it is only built when that
        // holder exists.
        if (Main.Achievements != null)
        {
            GeneratePrompt();
        }
    }
    public void GeneratePrompt()
    {
        // The overlay starts invisible and zoomed to 0. It opens by fading in over 0.2s while
        // zooming to 1 over 0.5s, and it closes by fading out while moving to (0, 50) over 0.5s.
        ControlCollection main = new(ContentRectangle.Stretched);
        main.mouse_pass = false;
        main.Opacity = 0;
        main.Zoom_local = 0;

        Animation animation = AnimationPresets.Opacity(1, 0.2f, Keyframe.EaseOut);
        animation.Add(AnimationPresets.Zoom(1, 0.5f, Keyframe.EaseOutCubic));
        main.SetAnimation(animation);
        animation = AnimationPresets.Opacity(0, 0.5f, Keyframe.EaseIn);
        animation.Add(AnimationPresets.Location(new Vector2(0, 50), 0.5f, Keyframe.EaseIn));
        main.SetCloseAnimation(animation);

        // A black image at half strength stretched behind everything darkens the scene under the
        // prompt.
        Image img = new(ContentRectangle.Stretched, MainData.Panel_empty);
        img.Color = Color.Black * 0.5f;
        main.Transfer(img);

        Panel panel = new(new ContentRectangle(0, -200, 0, 400, 1), MainData.Panel_settings_shadow);
        panel.horizontal_alignment = HorizontalAlignment.Stretch;
        panel.vertical_alignment = VerticalAlignment.Center;
        main.Transfer(panel);

        ControlCollection collection = new(ContentRectangle.Stretched);
        panel.TransferContent(collection);

        // The sprite is looked up under the achievement's own name. It starts black at a quarter
        // size, animates to white at full size over 0.5s, and moves to (0, -250) when the prompt
        // closes.
        Image image = new(GameEngine.Last.Data.GetSprite(Name));
        image.horizontal_alignment = HorizontalAlignment.Center;
        image.vertical_alignment = VerticalAlignment.Center;
        image.Location_local = new Vector2(0, -150);
        image.Zoom_local = 0.25f;
        collection.Transfer(image);

        image.Color = Color.Black;
        animation = AnimationPresets.Color(Color.White, 0.5f, Keyframe.EaseOutCubic);
        animation.Add(AnimationPresets.Zoom(1, 0.5f, Keyframe.EaseOutCubic));
        image.SetAnimation(animation);
        animation = AnimationPresets.Location(new Vector2(0, -250), 0.5f, Keyframe.EaseIn);
        image.SetCloseAnimation(animation);

        Label label = LabelPresets.GetMainMenu(Translated_name, GameEngine.Last);
        label.horizontal_alignment = HorizontalAlignment.Center;
        label.Location_local = new Vector2(0, 80);
        collection.Transfer(label);

        // GetDescription is used rather than Description, so the prompt never shows the hidden
        // placeholder and the figures in the text are localized.
        string d = GetDescription();
        if (entity != null)
        {
            // Inserts a colour tag built from the positive colour's hex value, then the
            // "is_unlocked" text with {vehicle} replaced by the entity's translated name.
            d += "<!#" + ColorUtility.GetHex(LabelPresets.Color_positive) + "> ";
            d += Localization.GetInfo("is_unlocked").Replace("{vehicle}", entity.Translated_name);
            panel.OnMouseStillTime += () =>
            {
                var t = GeneralTooltips.GetVehicle(entity, GameEngine.Last, 0, -10000, null);
                t.AddToControlAuto(panel);
                ControlPlacement.MoveToMouseRight(GameEngine.Last.UI.Mouse, t.Main_control);
            };
        }

        label = LabelPresets.GetBold(d, GameEngine.Last);
        label.horizontal_alignment = HorizontalAlignment.Center;
        label.Location_local = new Vector2(0, 140);
        label.Color *= 0.85f;
        collection.Transfer(label);

        Button button = ButtonPresets.TextGreenPulse(new ContentRectangle(0, MainData.Size_button * 2, 300, MainData.Size_button * 2, 1), Localization.GetGeneral("got_it"), GameEngine.Last, null).Control;
        button.horizontal_alignment = HorizontalAlignment.Center;
        button.vertical_alignment = VerticalAlignment.Center;
        main.Transfer(button);
        // Both closing paths act only when opacity is exactly 1, which happens after the opening
        // fade has finished. Presses during the opening or closing animation are therefore ignored
        // instead of restarting the close.
        button.OnButtonPress += () =>
        {
            if (main.Opacity == 1)
            {
                main.CloseWithAnimation(true);
            }
        };
        main.OnUpdate += () =>
        {
            if (main.Opacity != 1)
            {
                return;
            }
            if (Hotkeys.AcceptPressed() || Hotkeys.BackPressed())
            {
                main.CloseWithAnimation(true);
            }
        };
        Main.Achievements.prompts.Add(main);
    }
    /// <summary>
    /// The localized texts contain figures written in a fixed format, which are swapped for
    /// StrConversions output for four specific names. For example, "ach_world" turns "100,000" into
    /// CleanNumber(100000) and "8,000 km" into GetDistance(8000). Any other name is returned
    /// unchanged.
    /// </summary>
    private string GetDescription()
    {
        string result = Localization.GetInfo(Name);
        if (Name == "ach_fortune")
        {
            result = result.Replace("1,000,000", StrConversions.CleanNumber(1000000));
        }
        else if (Name == "ach_commuter")
        {
            result = result.Replace("100,000", StrConversions.CleanNumber(10000));
            result = result.Replace("1,000 km", StrConversions.GetDistance(1000));
        }
        else if (Name == "ach_regional")
        {
            result = result.Replace("500 km", StrConversions.GetDistance(500));
        }
        else if (Name == "ach_world")
        {
            result = result.Replace("100,000", StrConversions.CleanNumber(100000));
            result = result.Replace("8,000 km", StrConversions.GetDistance(8000));
        }
        return result;
    }
}

/*
 * Holds the game's shared assets and data tables as static properties. One Initialize call fills
 * them by looking up fixed names in the engine's data store. Initialize also attaches font measure
 * and draw hooks, sets up the ambience and background sounds and the pointer graphics, queues
 * vehicle graphics generation, and builds the paired logo arrays through GetLogos. Afterwards, the
 * name lookups scan the loaded arrays, UpdateFonts and ChangeFontResolution adjust the fonts, and
 * LoadHdri loads the lighting textures. UpdateData links the loaded entities to a scene's
 * countries once a scene exists.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.UI.Utility;
using IXVIRO.UI;

namespace IXVIRO.Data
{
    /// <summary>
    /// A static class, so the process has one shared copy of each member. Every property with a
    /// setter has a private setter, so only code inside this class assigns it, and those properties
    /// stay null or default until Initialize runs. Random_colors at the end is different: it is a
    /// field filled when the type is first used, whether or not Initialize has run.
    /// </summary>
    public static class MainData
    {
        /// <summary>
        /// These four fonts get the FontExtraDraw hooks in Initialize, and they are the only fonts
        /// that UpdateFonts checks for growth. A font added here must also be listed in
        /// UpdateFonts, or it will never be enlarged when it runs out of space.
        /// </summary>
        public static GameFont Font_default { get; private set; }
        public static GameFont Font_bold { get; private set; }
        public static GameFont Font_main_menu { get; private set; }
        public static GameFont Font_world_text { get; private set; }
        /// <summary>
        /// A new value on every read: black scaled by 0.6 on all four channels, alpha included.
        /// </summary>
        public static Color Color_ui_background => Color.Black * 0.6f;
        /// <summary>
        /// Typed GameSprite rather than ISpriteUI because Initialize hard casts the asset. The
        /// asset name carries an "_atlas" suffix that the property name lacks, so a text search for
        /// the property's name alone will not find the asset.
        /// </summary>
        public static GameSprite Panel_empty { get; private set; }
        /// <summary>
        /// Apart from the two GamePanel entries further down, the panels from here to
        /// Gamemode_sandbox_x15 are typed ISpriteUI. Initialize stores GetSprite's result for them
        /// without any cast, so they accept whatever sprite type the data store holds under each
        /// name.
        /// </summary>
        public static ISpriteUI Panel_filter_off { get; private set; }
        public static ISpriteUI Panel_filter_on { get; private set; }
        public static ISpriteUI Panel_circle_node { get; private set; }
        public static ISpriteUI Panel_time_back { get; private set; }
        public static ISpriteUI Panel_time_controls { get; private set; }
        /// <summary>
        /// The time controls panel has four button sprites, a to d, and each is fetched as a
        /// separate asset.
        /// </summary>
        public static ISpriteUI Panel_time_controls_button_a { get; private set; }
        public static ISpriteUI Panel_time_controls_button_b { get; private set; }
        public static ISpriteUI Panel_time_controls_button_c { get; private set; }
        public static ISpriteUI Panel_time_controls_button_d { get; private set; }
        public static ISpriteUI Panel_time_date { get; private set; }
        public static ISpriteUI Panel_time_settings { get; private set; }
        public static ISpriteUI Panel_time_settings_hover { get; private set; }
        /// <summary>
        /// Round buttons come in two sizes, each with a normal and a _hover sprite, and the two are
        /// fetched as separate assets.
        /// </summary>
        public static ISpriteUI Panel_round_button { get; private set; }
        public static ISpriteUI Panel_round_button_hover { get; private set; }
        public static ISpriteUI Panel_round_button_small { get; private set; }
        public static ISpriteUI Panel_round_button_small_hover { get; private set; }
        public static ISpriteUI Panel_sky_a { get; private set; }
        public static ISpriteUI Panel_sky_b { get; private set; }
        public static ISpriteUI Panel_sky_c { get; private set; }
        public static ISpriteUI Panel_sky_d { get; private set; }
        public static ISpriteUI Panel_clock_core { get; private set; }
        public static ISpriteUI Panel_slider { get; private set; }
        public static ISpriteUI Panel_slider_back { get; private set; }
        public static ISpriteUI Panel_slider_knob { get; private set; }
        public static ISpriteUI Panel_slider_knob_back { get; private set; }
        public static ISpriteUI Panel_info_back { get; private set; }
        public static ISpriteUI Panel_info_button_left { get; private set; }
        public static ISpriteUI Panel_info_button_right { get; private set; }
        /// <summary>
        /// The only property here with a lower-case first letter, and C# names are case-sensitive,
        /// so callers must use exactly this spelling. It is typed GamePanel, like
        /// Panel_info_back_step, because Initialize casts both to GamePanel.
        /// </summary>
        public static GamePanel panel_info_back_bottom { get; private set; }
        public static GamePanel Panel_info_back_step { get; private set; }
        public static ISpriteUI Panel_info_logo { get; private set; }
        public static ISpriteUI Panel_info_logo_hover { get; private set; }
        public static ISpriteUI Panel_info_info { get; private set; }
        public static ISpriteUI Panel_company_name_shadow { get; private set; }
        public static ISpriteUI Panel_company_back { get; private set; }
        public static ISpriteUI Panel_company_back_bottom { get; private set; }
        public static ISpriteUI Panel_fill_box { get; private set; }
        public static ISpriteUI Panel_fill_box_back { get; private set; }
        public static ISpriteUI Panel_passengers_outline { get; private set; }
        public static ISpriteUI Panel_destination_outline { get; private set; }
        public static ISpriteUI Panel_progress { get; private set; }
        public static ISpriteUI Panel_progress_back { get; private set; }
        public static ISpriteUI Panel_info_vehicles { get; private set; }
        public static ISpriteUI Panel_info_vehicles_button_a { get; private set; }
        public static ISpriteUI Panel_info_vehicles_button_b { get; private set; }
        public static ISpriteUI Panel_info_vehicles_button_c { get; private set; }
        public static ISpriteUI Panel_info_vehicles_button_d { get; private set; }
        public static ISpriteUI Panel_highlight { get; private set; }
        public static ISpriteUI Panel_tooltip_a { get; private set; }
        public static ISpriteUI Panel_tooltip_b { get; private set; }
        public static ISpriteUI Panel_tooltip_separator { get; private set; }
        public static ISpriteUI Panel_trust_back { get; private set; }
        public static ISpriteUI Panel_trust_front { get; private set; }
        public static ISpriteUI Panel_hotkey { get; private set; }
        public static ISpriteUI Panel_gradient { get; private set; }
        public static ISpriteUI Panel_gradient_right { get; private set; }
        public static ISpriteUI Panel_gradient_left { get; private set; }
        public static ISpriteUI Panel_button_news { get; private set; }
        public static ISpriteUI Panel_button_news_hover { get; private set; }
        public static ISpriteUI Panel_general_back { get; private set; }
        public static ISpriteUI Panel_general { get; private set; }
        public static ISpriteUI Panel_general_inv { get; private set; }
        /// <summary>
        /// Each button colour has a base sprite and a _hover sprite. A new colour needs both
        /// properties and both asset names in the data.
        /// </summary>
        public static ISpriteUI Panel_button { get; private set; }
        public static ISpriteUI Panel_button_hover { get; private set; }
        public static ISpriteUI Panel_button_black { get; private set; }
        public static ISpriteUI Panel_button_black_hover { get; private set; }
        public static ISpriteUI Panel_button_green { get; private set; }
        public static ISpriteUI Panel_button_green_hover { get; private set; }
        public static ISpriteUI Panel_button_cheat { get; private set; }
        public static ISpriteUI Panel_button_cheat_hover { get; private set; }
        public static ISpriteUI Panel_button_blue { get; private set; }
        public static ISpriteUI Panel_button_blue_hover { get; private set; }
        public static ISpriteUI Panel_button_close { get; private set; }
        public static ISpriteUI Panel_button_close_hover { get; private set; }
        public static ISpriteUI Panel_type { get; private set; }
        public static ISpriteUI Panel_steamdeck { get; private set; }
        public static ISpriteUI Panel_logo { get; private set; }
        /// <summary>
        /// The settings button has hover, selected and item variants as well as its base sprite,
        /// and all four are fetched separately.
        /// </summary>
        public static ISpriteUI Panel_button_settings { get; private set; }
        public static ISpriteUI Panel_button_settings_hover { get; private set; }
        public static ISpriteUI Panel_button_settings_selected { get; private set; }
        public static ISpriteUI Panel_button_settings_item { get; private set; }
        public static ISpriteUI Panel_settings_back { get; private set; }
        public static ISpriteUI Panel_settings_white { get; private set; }
        public static ISpriteUI Panel_settings_shadow { get; private set; }
        public static ISpriteUI Panel_load_back { get; private set; }
        public static ISpriteUI Panel_load_separator { get; private set; }
        public static ISpriteUI Panel_load_highlight { get; private set; }
        public static ISpriteUI Panel_color_wheel { get; private set; }
        public static ISpriteUI Picker_fill { get; private set; }
        public static ISpriteUI Picker_trim { get; private set; }
        public static ISpriteUI Panel_blur_shadow { get; private set; }
        public static ISpriteUI Plane_arrow { get; private set; }
        /// <summary>
        /// Each game mode sprite comes in a plain version and an _x15 version, fetched from names
        /// that match the property names in lower case.
        /// </summary>
        public static ISpriteUI Gamemode_classic { get; private set; }
        public static ISpriteUI Gamemode_classic_x15 { get; private set; }
        public static ISpriteUI Gamemode_explore { get; private set; }
        public static ISpriteUI Gamemode_explore_x15 { get; private set; }
        public static ISpriteUI Gamemode_sandbox { get; private set; }
        public static ISpriteUI Gamemode_sandbox_x15 { get; private set; }
        /// <summary>
        /// From here the icons are MultiResSprite objects that Initialize builds itself with new.
        /// Because they are created with new, calling Initialize again replaces them with fresh
        /// instances, and any reference a caller kept from before still points at the old object.
        /// </summary>
        public static MultiResSprite Icon_pause { get; private set; }
        public static MultiResSprite Icon_play { get; private set; }
        public static MultiResSprite Icon_fast { get; private set; }
        public static MultiResSprite Icon_faster { get; private set; }
        public static MultiResSprite Icon_fastest { get; private set; }
        public static MultiResSprite Icon_folder { get; private set; }
        public static MultiResSprite Icon_file { get; private set; }
        public static MultiResSprite Icon_def { get; private set; }
        public static MultiResSprite Icon_image { get; private set; }
        public static MultiResSprite Icon_add { get; private set; }
        public static MultiResSprite Icon_folder_add { get; private set; }
        public static MultiResSprite Icon_cogwheel { get; private set; }
        public static MultiResSprite Icon_left { get; private set; }
        public static MultiResSprite Icon_right { get; private set; }
        public static MultiResSprite Icon_up { get; private set; }
        public static MultiResSprite Icon_down { get; private set; }
        public static MultiResSprite Icon_dir_down { get; private set; }
        public static MultiResSprite Icon_dir_updown { get; private set; }
        public static MultiResSprite Icon_close { get; private set; }
        public static MultiResSprite Icon_pin { get; private set; }
        public static MultiResSprite Icon_unpin { get; private set; }
        public static MultiResSprite Icon_locate { get; private set; }
        public static MultiResSprite Icon_search { get; private set; }
        public static MultiResSprite Icon_new_route { get; private set; }
        public static MultiResSprite Icon_new_road { get; private set; }
        public static MultiResSprite Icon_new_rails { get; private set; }
        public static MultiResSprite Icon_road_default { get; private set; }
        public static MultiResSprite Icon_road_free { get; private set; }
        public static MultiResSprite Icon_dozer { get; private set; }
        public static MultiResSprite Icon_views { get; private set; }
        public static MultiResSprite Icon_view_company { get; private set; }
        public static MultiResSprite Icon_view_profit { get; private set; }
        public static MultiResSprite Icon_road_vehicle { get; private set; }
        /// <summary>
        /// Each vehicle kind (road vehicle, train, plane, ship) has a base icon plus _a and _b
        /// variants, built as three separate MultiResSprite objects.
        /// </summary>
        public static MultiResSprite Icon_road_vehicle_a { get; private set; }
        public static MultiResSprite Icon_road_vehicle_b { get; private set; }
        public static MultiResSprite Icon_train { get; private set; }
        public static MultiResSprite Icon_train_a { get; private set; }
        public static MultiResSprite Icon_train_b { get; private set; }
        public static MultiResSprite Icon_plane { get; private set; }
        public static MultiResSprite Icon_plane_a { get; private set; }
        public static MultiResSprite Icon_plane_b { get; private set; }
        public static MultiResSprite Icon_ship { get; private set; }
        public static MultiResSprite Icon_ship_a { get; private set; }
        public static MultiResSprite Icon_ship_b { get; private set; }
        public static MultiResSprite Icon_trash { get; private set; }
        public static MultiResSprite Icon_path { get; private set; }
        public static MultiResSprite Icon_port { get; private set; }
        public static MultiResSprite Icon_rename { get; private set; }
        public static MultiResSprite Icon_lock { get; private set; }
        /// <summary>
        /// Two GameSprite entries sit among the MultiResSprite icons. Code reading them gets a
        /// plain sprite without the multi-resolution wrapper.
        /// </summary>
        public static GameSprite Icon_particle { get; private set; }
        public static GameSprite Icon_smoke { get; private set; }
        public static MultiResSprite Icon_star { get; private set; }
        public static MultiResSprite Icon_passenger { get; private set; }
        public static MultiResSprite Icon_error { get; private set; }
        public static MultiResSprite Icon_tier_1 { get; private set; }
        public static MultiResSprite Icon_tier_2 { get; private set; }
        public static MultiResSprite Icon_tier_3 { get; private set; }
        public static MultiResSprite Icon_tier_4 { get; private set; }
        public static MultiResSprite Icon_tier_5 { get; private set; }
        public static MultiResSprite Icon_tier_6 { get; private set; }
        public static MultiResSprite Icon_toggle { get; private set; }
        public static MultiResSprite Icon_toggle_off { get; private set; }
        public static MultiResSprite Icon_toggle_on { get; private set; }
        public static MultiResSprite Icon_lmb { get; private set; }
        public static MultiResSprite Icon_mmb { get; private set; }
        public static MultiResSprite Icon_rmb { get; private set; }
        public static MultiResSprite Icon_ms { get; private set; }
        public static MultiResSprite Icon_upgrade { get; private set; }
        public static MultiResSprite Icon_downgrade { get; private set; }
        public static MultiResSprite Icon_duplicate { get; private set; }
        public static MultiResSprite Icon_replace { get; private set; }
        public static MultiResSprite Icon_random { get; private set; }
        public static MultiResSprite Icon_storage { get; private set; }
        public static MultiResSprite Icon_viewport { get; private set; }
        public static MultiResSprite Icon_city { get; private set; }
        public static MultiResSprite Icon_country { get; private set; }
        public static MultiResSprite Icon_company { get; private set; }
        public static MultiResSprite Icon_color { get; private set; }
        public static MultiResSprite Icon_fire_manager { get; private set; }
        public static MultiResSprite Icon_hire_manager { get; private set; }
        public static MultiResSprite Icon_road_enable { get; private set; }
        public static MultiResSprite Icon_road_disable { get; private set; }
        public static MultiResSprite Icon_rails_enable { get; private set; }
        public static MultiResSprite Icon_rails_disable { get; private set; }
        /// <summary>
        /// Parallel arrays built by GetLogos. Both arrays are always the same length, because every
        /// add goes to both. The index returned by GetLogo selects the back and front sprites at
        /// the same position.
        /// </summary>
        public static GameSprite[] Logos_back { get; private set; }
        public static GameSprite[] Logos_front { get; private set; }
        /// <summary>
        /// The Icon_sd_* sprites, and Icon_select and Icon_cursor after them, are plain ISpriteUI
        /// values fetched with GetSprite and stored as returned. They are not wrapped in
        /// MultiResSprite.
        /// </summary>
        public static ISpriteUI Icon_sd_a { get; private set; }
        public static ISpriteUI Icon_sd_b { get; private set; }
        public static ISpriteUI Icon_sd_dpad { get; private set; }
        public static ISpriteUI Icon_sd_dpad_down { get; private set; }
        public static ISpriteUI Icon_sd_dpad_left { get; private set; }
        public static ISpriteUI Icon_sd_dpad_right { get; private set; }
        public static ISpriteUI Icon_sd_dpad_up { get; private set; }
        public static ISpriteUI Icon_sd_l1 { get; private set; }
        public static ISpriteUI Icon_sd_l2 { get; private set; }
        public static ISpriteUI Icon_sd_l3 { get; private set; }
        public static ISpriteUI Icon_sd_l4 { get; private set; }
        public static ISpriteUI Icon_sd_l5 { get; private set; }
        public static ISpriteUI Icon_sd_lstick { get; private set; }
        public static ISpriteUI Icon_sd_lstick_down { get; private set; }
        public static ISpriteUI Icon_sd_lstick_full { get; private set; }
        public static ISpriteUI Icon_sd_lstick_left { get; private set; }
        public static ISpriteUI Icon_sd_lstick_right { get; private set; }
        public static ISpriteUI Icon_sd_lstick_up { get; private set; }
        public static ISpriteUI Icon_sd_menu { get; private set; }
        public static ISpriteUI Icon_sd_r1 { get; private set; }
        public static ISpriteUI Icon_sd_r2 { get; private set; }
        public static ISpriteUI Icon_sd_r3 { get; private set; }
        public static ISpriteUI Icon_sd_r4 { get; private set; }
        public static ISpriteUI Icon_sd_r5 { get; private set; }
        public static ISpriteUI Icon_sd_rstick { get; private set; }
        public static ISpriteUI Icon_sd_rstick_down { get; private set; }
        public static ISpriteUI Icon_sd_rstick_full { get; private set; }
        public static ISpriteUI Icon_sd_rstick_left { get; private set; }
        public static ISpriteUI Icon_sd_rstick_right { get; private set; }
        public static ISpriteUI Icon_sd_rstick_up { get; private set; }
        public static ISpriteUI Icon_sd_view { get; private set; }
        public static ISpriteUI Icon_sd_x { get; private set; }
        public static ISpriteUI Icon_sd_y { get; private set; }
        public static ISpriteUI Icon_select { get; private set; }
        public static ISpriteUI Icon_cursor { get; private set; }
        /// <summary>
        /// Social icons come in pairs: a normal sprite and a _hover sprite for the same entry. A
        /// new entry needs two properties here, two assignments in Initialize and both asset names
        /// in the data.
        /// </summary>
        public static ISpriteUI Icon_social_bluesky { get; private set; }
        public static ISpriteUI Icon_social_bluesky_hover { get; private set; }
        public static ISpriteUI Icon_social_discord { get; private set; }
        public static ISpriteUI Icon_social_discord_hover { get; private set; }
        public static ISpriteUI Icon_social_facebook { get; private set; }
        public static ISpriteUI Icon_social_facebook_hover { get; private set; }
        public static ISpriteUI Icon_social_gog { get; private set; }
        public static ISpriteUI Icon_social_gog_hover { get; private set; }
        public static ISpriteUI Icon_social_instagram { get; private set; }
        public static ISpriteUI Icon_social_instagram_hover { get; private set; }
        public static ISpriteUI Icon_social_reddit { get; private set; }
        public static ISpriteUI Icon_social_reddit_hover { get; private set; }
        public static ISpriteUI Icon_social_steam { get; private set; }
        public static ISpriteUI Icon_social_steam_hover { get; private set; }
        public static ISpriteUI Icon_social_tiktok { get; private set; }
        public static ISpriteUI Icon_social_tiktok_hover { get; private set; }
        public static ISpriteUI Icon_social_website { get; private set; }
        public static ISpriteUI Icon_social_website_hover { get; private set; }
        public static ISpriteUI Icon_social_x { get; private set; }
        public static ISpriteUI Icon_social_x_hover { get; private set; }
        public static ISpriteUI Icon_social_youtube { get; private set; }
        public static ISpriteUI Icon_social_youtube_hover { get; private set; }
        /// <summary>
        /// Textures are IGameTexture handles returned by GetTexture. Initialize only fetches them.
        /// Apart from Texture_brdf, which LoadHdri also calls Get on, nothing in this class loads
        /// them further.
        /// </summary>
        public static IGameTexture Texture_water { get; private set; }
        public static IGameTexture Texture_caustics { get; private set; }
        /// <summary>
        /// Four daytime textures, one each for morning, day, evening and night, held as separate
        /// properties rather than an array.
        /// </summary>
        public static IGameTexture Texture_daytime_morning { get; private set; }
        public static IGameTexture Texture_daytime_day { get; private set; }
        public static IGameTexture Texture_daytime_evening { get; private set; }
        public static IGameTexture Texture_daytime_night { get; private set; }
        public static IGameTexture Texture_road_bottom { get; private set; }
        public static IGameTexture Texture_road_bottom_round { get; private set; }
        public static IGameTexture Texture_road_top { get; private set; }
        public static IGameTexture Texture_road_top_round { get; private set; }
        public static IGameTexture Texture_rbuild_top { get; private set; }
        /// <summary>
        /// The only GameSprite in this class built with new from a texture rather than looked up by
        /// name. It wraps Texture_rbuild_top.
        /// </summary>
        public static GameSprite Rbuild_top_sprite { get; private set; }
        public static IGameTexture Texture_rbuild_top_round { get; private set; }
        /// <summary>
        /// Rails reuse the road bottom textures. Only the top textures are separate for rails.
        /// </summary>
        public static IGameTexture Texture_rails_bottom => Texture_road_bottom;
        /// <summary>
        /// Like Texture_rails_bottom, this is an expression-bodied alias with no storage of its
        /// own. It reads Texture_road_bottom_round on every access, so it is null before Initialize
        /// and afterwards returns whatever that road property holds.
        /// </summary>
        public static IGameTexture Texture_rails_bottom_round => Texture_road_bottom_round;
        public static IGameTexture Texture_rails_top { get; private set; }
        public static IGameTexture Texture_rails_top_round { get; private set; }
        public static IGameTexture Texture_terrain_color { get; private set; }
        public static IGameTexture Texture_terrain_normal { get; private set; }
        public static IGameTexture Texture_loading_a { get; private set; }
        public static IGameTexture Texture_loading_b { get; private set; }
        /// <summary>
        /// Fetched in Initialize like the other textures. LoadHdri's Get call on it runs together
        /// with the HDRI load.
        /// </summary>
        public static IGameTexture Texture_brdf { get; private set; }
        public static GameHDRI HDRI { get; private set; }
        /// <summary>
        /// Twenty shaders, each looked up under the property name in lower case. None of them is
        /// used anywhere inside this class.
        /// </summary>
        public static GameShader Shader_diffuse { get; private set; }
        public static GameShader Shader_multiply { get; private set; }
        public static GameShader Shader_overlay { get; private set; }
        public static GameShader Shader_overlay_with_back { get; private set; }
        public static GameShader Shader_depth { get; private set; }
        /// <summary>
        /// Landmass has two shaders, a base one and a _final one, fetched as separate assets.
        /// </summary>
        public static GameShader Shader_landmass { get; private set; }
        public static GameShader Shader_landmass_final { get; private set; }
        public static GameShader Shader_world_sprite { get; private set; }
        public static GameShader Shader_switch_yz { get; private set; }
        public static GameShader Shader_roads { get; private set; }
        public static GameShader Shader_arrow_line { get; private set; }
        public static GameShader Shader_loading { get; private set; }
        public static GameShader Shader_ui_sky { get; private set; }
        public static GameShader Shader_vshadow { get; private set; }
        public static GameShader Shader_pbr { get; private set; }
        public static GameShader Shader_vehicles { get; private set; }
        public static GameShader Shader_vehicles_selected { get; private set; }
        public static GameShader Shader_blur { get; private set; }
        public static GameShader Shader_save { get; private set; }
        public static GameShader Shader_particle { get; private set; }
        public static DefaultsEntity Defaults { get; private set; }
        /// <summary>
        /// The arrays below are taken straight from GetEntities&lt;T&gt;, in the order the data
        /// store returns them. The loops in this class read their Length without a null check, so
        /// each must be non-null once Initialize has run. An empty array simply makes those loops
        /// do nothing.
        /// </summary>
        public static CompanyEntity[] Companies { get; private set; }
        public static VehicleCompanyEntity[] Vehicle_companies { get; private set; }
        public static VehicleGraphicsEntity[] Vehicle_graphics { get; private set; }
        /// <summary>
        /// Each vehicle kind has its own array: road vehicles, trains, planes and ships. None of
        /// these four is read elsewhere in this class.
        /// </summary>
        public static RoadVehicleEntity[] Road_vehicles { get; private set; }
        public static TrainEntity[] Trains { get; private set; }
        public static PlaneEntity[] Planes { get; private set; }
        public static ShipEntity[] Ships { get; private set; }
        public static CurrencyEntity[] Currencies { get; private set; }
        public static EventEntity[] Events { get; private set; }
        public static CountryBuff[] Buffs { get; private set; }
        /// <summary>
        /// GetRegionID returns a position in this array, so the order must not change while those
        /// indices are held.
        /// </summary>
        public static RegionEntity[] Regions { get; private set; }
        /// <summary>
        /// Music and Sounds, like Models below, hold asset types rather than entity classes, and
        /// they are fetched through the same generic GetEntities call.
        /// </summary>
        public static GameMusic[] Music { get; private set; }
        public static GameSound[] Sounds { get; private set; }
        public static BuildingEntity[] Buildings { get; private set; }
        public static GameModel[] Models { get; private set; }
        /// <summary>
        /// Each entry's Sprites_back and Sprites_front become one logo pair in Logos_back and
        /// Logos_front, placed after the pairs found in the sprite table.
        /// </summary>
        public static CompanyLogoEntity[] CLogos { get; private set; }
        public static WorldEditEntity World_edits { get; private set; }
        /// <summary>
        /// Fixed UI layout sizes in pixels, shared by all screens.
        /// </summary>
        public static int Tooltip_header => 48;
        /// <summary>
        /// Like Tooltip_header, these are expression-bodied properties rather than const fields.
        /// Each read calls a getter that returns the literal, and C# does not allow them where a
        /// constant is required, such as a case label or an attribute argument.
        /// </summary>
        public static int Size_button => 40;
        public static int Tooltip_scroll_height => 1100;
        public static int Width_long_text => 500;
        public static int Margin_content => 12;
        public static int Margin_content_items => 6;
        public static int Margin_scroll_sides => 4;
        /// <summary>
        /// Each sound is a SoundLink built from the data store and an asset name. The constructor
        /// takes the data store first and the name second, the reverse of the MultiResSprite
        /// constructor used for the icons.
        /// </summary>
        public static SoundLink Sound_buy { get; private set; }
        public static SoundLink Sound_error { get; private set; }
        public static SoundLink Sound_sell { get; private set; }
        public static SoundLink Sound_speed_down { get; private set; }
        public static SoundLink Sound_speed_play { get; private set; }
        public static SoundLink Sound_speed_fast { get; private set; }
        public static SoundLink Sound_speed_fastest { get; private set; }
        public static SoundLink Sound_track { get; private set; }
        public static SoundLink Sound_main_menu { get; private set; }
        public static SoundLink Sound_new_city { get; private set; }
        public static SoundLink Sound_new_timer { get; private set; }
        public static SoundLink Sound_new_month { get; private set; }
        public static SoundLink Sound_new_year { get; private set; }
        public static SoundLink Sound_save { get; private set; }
        public static SoundLink Sound_office { get; private set; }
        public static SoundLink Sound_hub { get; private set; }
        public static SoundLink Sound_finances { get; private set; }
        public static SoundLink Sound_task_done { get; private set; }
        public static SoundLink Sound_achievement { get; private set; }
        public static SoundLink Sound_route_manager { get; private set; }
        public static SoundLink Sound_country { get; private set; }
        public static SoundLink Sound_stats { get; private set; }
        public static SoundLink Sound_city { get; private set; }
        public static SoundLink Sound_city_port { get; private set; }
        /// <summary>
        /// Five button sound sets, each made of a hover link and a press link, numbered 01 to 05 in
        /// both the property and the asset names.
        /// </summary>
        public static SoundLink Sound_button_01_hover { get; private set; }
        public static SoundLink Sound_button_01_press { get; private set; }
        public static SoundLink Sound_button_02_hover { get; private set; }
        public static SoundLink Sound_button_02_press { get; private set; }
        public static SoundLink Sound_button_03_hover { get; private set; }
        public static SoundLink Sound_button_03_press { get; private set; }
        public static SoundLink Sound_button_04_hover { get; private set; }
        public static SoundLink Sound_button_04_press { get; private set; }
        public static SoundLink Sound_button_05_hover { get; private set; }
        public static SoundLink Sound_button_05_press { get; private set; }
        /// <summary>
        /// Initialize creates these four links before it calls Ambience.Initialize, which reads the
        /// Sound member of each one.
        /// </summary>
        public static SoundLink Ambience_land { get; private set; }
        public static SoundLink Ambience_ocean { get; private set; }
        public static SoundLink Ambience_sattelite { get; private set; }
        public static SoundLink Ambience_fireworks { get; private set; }
        /// <summary>
        /// Filled by a soft cast in Initialize. Only a new instance created from it is handed to
        /// SetBackground; this property keeps the asset itself.
        /// </summary>
        public static GameSound Background_01 { get; private set; }
        /// <summary>
        /// The engine's data store, kept for use outside Initialize. Inside Initialize most lookups
        /// go through engine.Data directly, which is the same reference at that point; only
        /// GenerateSpritesHashset is called through this property.
        /// </summary>
        public static GameEngineData Data { get; private set; }
        /// <summary>
        /// Must run once, after the engine's data is loaded and before any other member of this
        /// class is used. Almost every lookup below throws or yields null if the asset name is
        /// missing.
        /// </summary>
        public static void Initialize(GameEngine engine)
        {
            // Assigned before anything else because the next call goes through Data, which stays
            // null until this line runs.
            Data = engine.Data;
            // Build the sprite lookup set before any GetSprite call below. Every sprite, icon,
            // logo and cursor fetched in this method goes through that lookup, so this line has to
            // stay first.
            Data.GenerateSpritesHashset();

            // The hook assignments right after this block call Get on each of these fonts, so all
            // four must be assigned by then.
            Font_default = engine.Data.GetFont("font_default");
            Font_bold = engine.Data.GetFont("font_default_bold");
            Font_main_menu = engine.Data.GetFont("font_main_menu");
            Font_world_text = engine.Data.GetFont("font_world_text");
            // Each of the four fonts gets the same custom measure and draw hooks from
            // FontExtraDraw. A font added to this class needs both hooks too, or its text will be
            // measured and drawn differently from the rest of the UI.
            Font_default.Get(engine).code_measure = FontExtraDraw.Measure;
            Font_default.Get(engine).code_draw = FontExtraDraw.Draw;
            Font_bold.Get(engine).code_measure = FontExtraDraw.Measure;
            Font_bold.Get(engine).code_draw = FontExtraDraw.Draw;
            Font_main_menu.Get(engine).code_measure = FontExtraDraw.Measure;
            Font_main_menu.Get(engine).code_draw = FontExtraDraw.Draw;
            Font_world_text.Get(engine).code_measure = FontExtraDraw.Measure;
            Font_world_text.Get(engine).code_draw = FontExtraDraw.Draw;

            // The shader lookups read nothing that is set elsewhere in this method, so this block
            // can sit anywhere in the sequence.
            Shader_diffuse = engine.Data.GetShader("shader_diffuse");
            Shader_multiply = engine.Data.GetShader("shader_multiply");
            Shader_overlay = engine.Data.GetShader("shader_overlay");
            Shader_overlay_with_back = engine.Data.GetShader("shader_overlay_with_back");
            Shader_depth = engine.Data.GetShader("shader_depth");
            Shader_landmass = engine.Data.GetShader("shader_landmass");
            Shader_landmass_final = engine.Data.GetShader("shader_landmass_final");
            Shader_world_sprite = engine.Data.GetShader("shader_world_sprite");
            Shader_switch_yz = engine.Data.GetShader("shader_switch_yz");
            Shader_roads = engine.Data.GetShader("shader_roads");
            Shader_arrow_line = engine.Data.GetShader("shader_arrow_line");
            Shader_loading = engine.Data.GetShader("shader_loading");
            Shader_ui_sky = engine.Data.GetShader("shader_ui_sky");
            Shader_vshadow = engine.Data.GetShader("shader_vshadow");
            Shader_pbr = engine.Data.GetShader("shader_pbr");
            Shader_vehicles = engine.Data.GetShader("shader_vehicles");
            Shader_vehicles_selected = engine.Data.GetShader("shader_vehicles_selected");
            Shader_blur = engine.Data.GetShader("shader_blur");
            Shader_save = engine.Data.GetShader("shader_save");
            Shader_particle = engine.Data.GetShader("shader_particle");
            
            // This is a hard cast, so a "defaults" entry that is missing or of another type throws
            // here and stops startup. Only world_edit below gets a fallback.
            Defaults = (DefaultsEntity)engine.Data.GetLoadData("defaults");
            // Companies, Events, Vehicle_companies and Regions are the arrays that UpdateData
            // walks later, so UpdateData must not run before this block.
            Companies = engine.Data.GetEntities<CompanyEntity>();
            Vehicle_companies = engine.Data.GetEntities<VehicleCompanyEntity>();
            Vehicle_graphics = engine.Data.GetEntities<VehicleGraphicsEntity>();
            Road_vehicles = engine.Data.GetEntities<RoadVehicleEntity>();
            Trains = engine.Data.GetEntities<TrainEntity>();
            Planes = engine.Data.GetEntities<PlaneEntity>();
            Ships = engine.Data.GetEntities<ShipEntity>();
            Currencies = engine.Data.GetEntities<CurrencyEntity>();
            Events = engine.Data.GetEntities<EventEntity>();
            Buffs = engine.Data.GetEntities<CountryBuff>();
            Regions = engine.Data.GetEntities<RegionEntity>();
            Music = engine.Data.GetEntities<GameMusic>();
            Sounds = engine.Data.GetEntities<GameSound>();
            Buildings = engine.Data.GetEntities<BuildingEntity>();
            Models = engine.Data.GetEntities<GameModel>();
            // CLogos must be loaded before GetLogos runs further down, because GetLogos appends
            // every CLogos entry to the logo arrays.
            CLogos = engine.Data.GetEntities<CompanyLogoEntity>();
            // World edits are optional. If "world_edit" is absent or of another type, an empty
            // WorldEditEntity under the same name is used, so World_edits is never null after
            // Initialize.
            World_edits = engine.Data.GetLoadData("world_edit") as WorldEditEntity ?? new WorldEditEntity("world_edit");

            // Hard casts: these assets must be stored as a GameSprite (or as a GamePanel for the
            // two info-back entries below). Any other sprite type throws an InvalidCastException
            // at startup rather than failing later.
            Panel_empty = (GameSprite)engine.Data.GetSprite("panel_empty_atlas");
            // From here the panel lookups store the GetSprite result without a cast. Unlike
            // Panel_empty above, an asset of an unexpected sprite type does not stop startup at
            // these lines.
            Panel_filter_off = engine.Data.GetSprite("panel_filter_off");
            Panel_filter_on = engine.Data.GetSprite("panel_filter_on");
            Panel_circle_node = engine.Data.GetSprite("panel_circle_node");
            Panel_time_back = engine.Data.GetSprite("panel_time_back");
            Panel_time_controls = engine.Data.GetSprite("panel_time_controls");
            Panel_time_controls_button_a = engine.Data.GetSprite("panel_time_controls_button_a");
            Panel_time_controls_button_b = engine.Data.GetSprite("panel_time_controls_button_b");
            Panel_time_controls_button_c = engine.Data.GetSprite("panel_time_controls_button_c");
            Panel_time_controls_button_d = engine.Data.GetSprite("panel_time_controls_button_d");
            Panel_time_date = engine.Data.GetSprite("panel_time_date");
            Panel_time_settings = engine.Data.GetSprite("panel_time_settings");
            Panel_time_settings_hover = engine.Data.GetSprite("panel_time_settings_hover");
            Panel_round_button = engine.Data.GetSprite("panel_round_button");
            Panel_round_button_hover = engine.Data.GetSprite("panel_round_button_hover");
            Panel_round_button_small = engine.Data.GetSprite("panel_round_button_small");
            Panel_round_button_small_hover = engine.Data.GetSprite("panel_round_button_small_hover");
            Panel_sky_a = engine.Data.GetSprite("panel_sky_a");
            Panel_sky_b = engine.Data.GetSprite("panel_sky_b");
            Panel_sky_c = engine.Data.GetSprite("panel_sky_c");
            Panel_sky_d = engine.Data.GetSprite("panel_sky_d");
            Panel_clock_core = engine.Data.GetSprite("panel_clock_core");
            Panel_slider = engine.Data.GetSprite("panel_slider");
            Panel_slider_back = engine.Data.GetSprite("panel_slider_back");
            Panel_slider_knob = engine.Data.GetSprite("panel_slider_knob");
            Panel_slider_knob_back = engine.Data.GetSprite("panel_slider_knob_back");
            Panel_info_back = engine.Data.GetSprite("panel_info_back");
            Panel_info_button_left = engine.Data.GetSprite("panel_info_button_left");
            Panel_info_button_right = engine.Data.GetSprite("panel_info_button_right");
            // Cast to GamePanel rather than read through ISpriteUI, so callers get panel-specific
            // members. The asset must actually be a GamePanel.
            panel_info_back_bottom = (GamePanel)engine.Data.GetSprite("panel_info_back_bottom");
            Panel_info_back_step = (GamePanel)engine.Data.GetSprite("panel_info_back_step");
            Panel_info_logo = engine.Data.GetSprite("panel_info_logo");
            Panel_info_logo_hover = engine.Data.GetSprite("panel_info_logo_hover");
            Panel_info_info = engine.Data.GetSprite("panel_info_info");
            Panel_company_name_shadow = engine.Data.GetSprite("panel_company_name_shadow");
            Panel_company_back = engine.Data.GetSprite("panel_company_back");
            Panel_company_back_bottom = engine.Data.GetSprite("panel_company_back_bottom");
            Panel_fill_box = engine.Data.GetSprite("panel_fill_box");
            Panel_fill_box_back = engine.Data.GetSprite("panel_fill_box_back");
            Panel_passengers_outline = engine.Data.GetSprite("panel_passengers_outline");
            Panel_destination_outline = engine.Data.GetSprite("panel_destination_outline");
            Panel_progress = engine.Data.GetSprite("panel_progress");
            Panel_progress_back = engine.Data.GetSprite("panel_progress_back");
            Panel_info_vehicles = engine.Data.GetSprite("panel_info_vehicles");
            Panel_info_vehicles_button_a = engine.Data.GetSprite("panel_info_vehicles_button_a");
            Panel_info_vehicles_button_b = engine.Data.GetSprite("panel_info_vehicles_button_b");
            Panel_info_vehicles_button_c = engine.Data.GetSprite("panel_info_vehicles_button_c");
            Panel_info_vehicles_button_d = engine.Data.GetSprite("panel_info_vehicles_button_d");
            Panel_highlight = engine.Data.GetSprite("panel_highlight");
            Panel_tooltip_a = engine.Data.GetSprite("panel_tooltip_a");
            Panel_tooltip_b = engine.Data.GetSprite("panel_tooltip_b");
            Panel_tooltip_separator = engine.Data.GetSprite("panel_tooltip_separator");
            Panel_trust_back = engine.Data.GetSprite("panel_trust_back");
            Panel_trust_front = engine.Data.GetSprite("panel_trust_front");
            Panel_hotkey = engine.Data.GetSprite("panel_hotkey");
            Panel_gradient = engine.Data.GetSprite("panel_gradient");
            Panel_gradient_right = engine.Data.GetSprite("panel_gradient_right");
            Panel_gradient_left = engine.Data.GetSprite("panel_gradient_left");
            Panel_button_news = engine.Data.GetSprite("panel_button_news");
            Panel_button_news_hover = engine.Data.GetSprite("panel_button_news_hover");
            Panel_general_back = engine.Data.GetSprite("panel_general_back");
            Panel_general = engine.Data.GetSprite("panel_general");
            Panel_general_inv = engine.Data.GetSprite("panel_general_inv");
            Panel_button = engine.Data.GetSprite("panel_button");
            Panel_button_hover = engine.Data.GetSprite("panel_button_hover");
            Panel_button_black = engine.Data.GetSprite("panel_button_black");
            Panel_button_black_hover = engine.Data.GetSprite("panel_button_black_hover");
            Panel_button_green = engine.Data.GetSprite("panel_button_green");
            Panel_button_green_hover = engine.Data.GetSprite("panel_button_green_hover");
            Panel_button_cheat = engine.Data.GetSprite("panel_button_cheat");
            Panel_button_cheat_hover = engine.Data.GetSprite("panel_button_cheat_hover");
            Panel_button_blue = engine.Data.GetSprite("panel_button_blue");
            Panel_button_blue_hover = engine.Data.GetSprite("panel_button_blue_hover");
            Panel_button_close = engine.Data.GetSprite("panel_button_close");
            Panel_button_close_hover = engine.Data.GetSprite("panel_button_close_hover");
            Panel_type = engine.Data.GetSprite("panel_type");
            // The asset name has an extra underscore compared with the property name, so a text
            // search for one will not find the other.
            Panel_steamdeck = engine.Data.GetSprite("panel_steam_deck");
            Panel_logo = engine.Data.GetSprite("panel_logo");
            Panel_button_settings = engine.Data.GetSprite("panel_button_settings");
            Panel_button_settings_hover = engine.Data.GetSprite("panel_button_settings_hover");
            Panel_button_settings_selected = engine.Data.GetSprite("panel_button_settings_selected");
            Panel_button_settings_item = engine.Data.GetSprite("panel_button_settings_item");
            Panel_settings_back = engine.Data.GetSprite("panel_settings_back");
            Panel_settings_white = engine.Data.GetSprite("panel_settings_white");
            Panel_settings_shadow = engine.Data.GetSprite("panel_settings_shadow");
            Panel_load_back = engine.Data.GetSprite("panel_load_back");
            Panel_load_separator = engine.Data.GetSprite("panel_load_separator");
            Panel_load_highlight = engine.Data.GetSprite("panel_load_highlight");
            Panel_color_wheel = engine.Data.GetSprite("panel_color_wheel");
            Picker_fill = engine.Data.GetSprite("picker_fill");
            Picker_trim = engine.Data.GetSprite("picker_trim");
            Panel_blur_shadow = engine.Data.GetSprite("panel_blur_shadow");
            Plane_arrow = engine.Data.GetSprite("plane_arrow");
            Gamemode_classic = engine.Data.GetSprite("gamemode_classic");
            Gamemode_classic_x15 = engine.Data.GetSprite("gamemode_classic_x15");
            Gamemode_explore = engine.Data.GetSprite("gamemode_explore");
            Gamemode_explore_x15 = engine.Data.GetSprite("gamemode_explore_x15");
            Gamemode_sandbox = engine.Data.GetSprite("gamemode_sandbox");
            Gamemode_sandbox_x15 = engine.Data.GetSprite("gamemode_sandbox_x15");

            // MultiResSprite takes the base name and the data store rather than a fetched sprite,
            // so the resolution variants are picked inside that type.
            Icon_pause = new MultiResSprite("icon_pause", engine.Data);
            Icon_play = new MultiResSprite("icon_play", engine.Data);
            Icon_fast = new MultiResSprite("icon_fast", engine.Data);
            Icon_faster = new MultiResSprite("icon_faster", engine.Data);
            Icon_fastest = new MultiResSprite("icon_fastest", engine.Data);
            Icon_folder = new MultiResSprite("icon_folder", engine.Data);
            Icon_file = new MultiResSprite("icon_file", engine.Data);
            Icon_def = new MultiResSprite("icon_def", engine.Data);
            Icon_image = new MultiResSprite("icon_image", engine.Data);
            Icon_add = new MultiResSprite("icon_add", engine.Data);
            Icon_folder_add = new MultiResSprite("icon_folder_add", engine.Data);
            Icon_cogwheel = new MultiResSprite("icon_cogwheel", engine.Data);
            Icon_left = new MultiResSprite("icon_left", engine.Data);
            Icon_right = new MultiResSprite("icon_right", engine.Data);
            Icon_up = new MultiResSprite("icon_up", engine.Data);
            Icon_down = new MultiResSprite("icon_down", engine.Data);
            Icon_dir_down = new MultiResSprite("icon_dir_down", engine.Data);
            Icon_dir_updown = new MultiResSprite("icon_dir_updown", engine.Data);
            Icon_close = new MultiResSprite("icon_close", engine.Data);
            Icon_pin = new MultiResSprite("icon_pin", engine.Data);
            Icon_unpin = new MultiResSprite("icon_unpin", engine.Data);
            Icon_locate = new MultiResSprite("icon_locate", engine.Data);
            Icon_search = new MultiResSprite("icon_search", engine.Data);
            Icon_new_route = new MultiResSprite("icon_new_route", engine.Data);
            Icon_new_road = new MultiResSprite("icon_new_road", engine.Data);
            Icon_new_rails = new MultiResSprite("icon_new_rails", engine.Data);
            Icon_road_default = new MultiResSprite("icon_road_default", engine.Data);
            Icon_road_free = new MultiResSprite("icon_road_free", engine.Data);
            Icon_dozer = new MultiResSprite("icon_dozer", engine.Data);
            Icon_views = new MultiResSprite("icon_views", engine.Data);
            Icon_view_company = new MultiResSprite("icon_view_company", engine.Data);
            Icon_view_profit = new MultiResSprite("icon_view_profit", engine.Data);
            Icon_road_vehicle = new MultiResSprite("icon_road_vehicle", engine.Data);
            Icon_road_vehicle_a = new MultiResSprite("icon_road_vehicle_a", engine.Data);
            Icon_road_vehicle_b = new MultiResSprite("icon_road_vehicle_b", engine.Data);
            Icon_train = new MultiResSprite("icon_train", engine.Data);
            Icon_train_a = new MultiResSprite("icon_train_a", engine.Data);
            Icon_train_b = new MultiResSprite("icon_train_b", engine.Data);
            Icon_plane = new MultiResSprite("icon_plane", engine.Data);
            Icon_plane_a = new MultiResSprite("icon_plane_a", engine.Data);
            Icon_plane_b = new MultiResSprite("icon_plane_b", engine.Data);
            Icon_ship = new MultiResSprite("icon_ship", engine.Data);
            Icon_ship_a = new MultiResSprite("icon_ship_a", engine.Data);
            Icon_ship_b = new MultiResSprite("icon_ship_b", engine.Data);
            Icon_trash = new MultiResSprite("icon_trash", engine.Data);
            Icon_path = new MultiResSprite("icon_path", engine.Data);
            Icon_port = new MultiResSprite("icon_port", engine.Data);
            Icon_rename = new MultiResSprite("icon_rename", engine.Data);
            Icon_lock = new MultiResSprite("icon_lock", engine.Data);
            // Particle and smoke are kept as single GameSprite instances, not MultiResSprite like
            // the icons around them, and are hard cast in the same way.
            Icon_particle = (GameSprite)engine.Data.GetSprite("icon_particle");
            Icon_smoke = (GameSprite)engine.Data.GetSprite("icon_smoke");
            // Back to MultiResSprite after the two hard-cast GameSprite entries above.
            Icon_star = new MultiResSprite("icon_star", engine.Data);
            Icon_passenger = new MultiResSprite("icon_passenger", engine.Data);
            Icon_error = new MultiResSprite("icon_error", engine.Data);
            // Six tier icons, numbered 1 to 6 in both the property and the asset names.
            Icon_tier_1 = new MultiResSprite("icon_tier_1", engine.Data);
            Icon_tier_2 = new MultiResSprite("icon_tier_2", engine.Data);
            Icon_tier_3 = new MultiResSprite("icon_tier_3", engine.Data);
            Icon_tier_4 = new MultiResSprite("icon_tier_4", engine.Data);
            Icon_tier_5 = new MultiResSprite("icon_tier_5", engine.Data);
            Icon_tier_6 = new MultiResSprite("icon_tier_6", engine.Data);
            // Three toggle icons: a base icon plus separate off and on states.
            Icon_toggle = new MultiResSprite("icon_toggle", engine.Data);
            Icon_toggle_off = new MultiResSprite("icon_toggle_off", engine.Data);
            Icon_toggle_on = new MultiResSprite("icon_toggle_on", engine.Data);
            Icon_lmb = new MultiResSprite("icon_lmb", engine.Data);
            Icon_mmb = new MultiResSprite("icon_mmb", engine.Data);
            Icon_rmb = new MultiResSprite("icon_rmb", engine.Data);
            Icon_ms = new MultiResSprite("icon_ms", engine.Data);
            Icon_upgrade = new MultiResSprite("icon_upgrade", engine.Data);
            Icon_downgrade = new MultiResSprite("icon_downgrade", engine.Data);
            Icon_duplicate = new MultiResSprite("icon_duplicate", engine.Data);
            Icon_replace = new MultiResSprite("icon_replace", engine.Data);
            Icon_random = new MultiResSprite("icon_random", engine.Data);
            Icon_storage = new MultiResSprite("icon_storage", engine.Data);
            Icon_viewport = new MultiResSprite("icon_viewport", engine.Data);
            Icon_city = new MultiResSprite("icon_city", engine.Data);
            Icon_country = new MultiResSprite("icon_country", engine.Data);
            Icon_company = new MultiResSprite("icon_company", engine.Data);
            Icon_color = new MultiResSprite("icon_color", engine.Data);
            Icon_fire_manager = new MultiResSprite("icon_fire_manager", engine.Data);
            Icon_hire_manager = new MultiResSprite("icon_hire_manager", engine.Data);
            Icon_road_enable = new MultiResSprite("icon_road_enable", engine.Data);
            Icon_road_disable = new MultiResSprite("icon_road_disable", engine.Data);
            Icon_rails_enable = new MultiResSprite("icon_rails_enable", engine.Data);
            Icon_rails_disable = new MultiResSprite("icon_rails_disable", engine.Data);
            
            // The Icon_sd_* sprites use plain GetSprite lookups with no cast and no MultiResSprite
            // wrapper.
            Icon_sd_a = engine.Data.GetSprite("icon_sd_a");
            Icon_sd_b = engine.Data.GetSprite("icon_sd_b");
            Icon_sd_dpad = engine.Data.GetSprite("icon_sd_dpad");
            Icon_sd_dpad_down = engine.Data.GetSprite("icon_sd_dpad_down");
            Icon_sd_dpad_left = engine.Data.GetSprite("icon_sd_dpad_left");
            Icon_sd_dpad_right = engine.Data.GetSprite("icon_sd_dpad_right");
            Icon_sd_dpad_up = engine.Data.GetSprite("icon_sd_dpad_up");
            Icon_sd_l1 = engine.Data.GetSprite("icon_sd_l1");
            Icon_sd_l2 = engine.Data.GetSprite("icon_sd_l2");
            Icon_sd_l3 = engine.Data.GetSprite("icon_sd_l3");
            Icon_sd_l4 = engine.Data.GetSprite("icon_sd_l4");
            Icon_sd_l5 = engine.Data.GetSprite("icon_sd_l5");
            Icon_sd_lstick = engine.Data.GetSprite("icon_sd_lstick");
            Icon_sd_lstick_down = engine.Data.GetSprite("icon_sd_lstick_down");
            Icon_sd_lstick_full = engine.Data.GetSprite("icon_sd_lstick_full");
            Icon_sd_lstick_left = engine.Data.GetSprite("icon_sd_lstick_left");
            Icon_sd_lstick_right = engine.Data.GetSprite("icon_sd_lstick_right");
            Icon_sd_lstick_up = engine.Data.GetSprite("icon_sd_lstick_up");
            Icon_sd_menu = engine.Data.GetSprite("icon_sd_menu");
            Icon_sd_r1 = engine.Data.GetSprite("icon_sd_r1");
            Icon_sd_r2 = engine.Data.GetSprite("icon_sd_r2");
            Icon_sd_r3 = engine.Data.GetSprite("icon_sd_r3");
            Icon_sd_r4 = engine.Data.GetSprite("icon_sd_r4");
            Icon_sd_r5 = engine.Data.GetSprite("icon_sd_r5");
            Icon_sd_rstick = engine.Data.GetSprite("icon_sd_rstick");
            Icon_sd_rstick_down = engine.Data.GetSprite("icon_sd_rstick_down");
            Icon_sd_rstick_full = engine.Data.GetSprite("icon_sd_rstick_full");
            Icon_sd_rstick_left = engine.Data.GetSprite("icon_sd_rstick_left");
            Icon_sd_rstick_right = engine.Data.GetSprite("icon_sd_rstick_right");
            Icon_sd_rstick_up = engine.Data.GetSprite("icon_sd_rstick_up");
            Icon_sd_view = engine.Data.GetSprite("icon_sd_view");
            Icon_sd_x = engine.Data.GetSprite("icon_sd_x");
            Icon_sd_y = engine.Data.GetSprite("icon_sd_y");
            Icon_select = engine.Data.GetSprite("icon_select");
            // The plain "cursor" sprite is used both as an icon here and as the arrow pointer
            // graphic at the end of this method.
            Icon_cursor = engine.Data.GetSprite("cursor");

            // Each hover sprite is fetched right after its normal sprite. No assignment in this
            // block depends on another, so their order carries no meaning.
            Icon_social_bluesky = engine.Data.GetSprite("icon_social_bluesky");
            Icon_social_bluesky_hover = engine.Data.GetSprite("icon_social_bluesky_hover");
            Icon_social_discord = engine.Data.GetSprite("icon_social_discord");
            Icon_social_discord_hover = engine.Data.GetSprite("icon_social_discord_hover");
            Icon_social_facebook = engine.Data.GetSprite("icon_social_facebook");
            Icon_social_facebook_hover = engine.Data.GetSprite("icon_social_facebook_hover");
            Icon_social_gog = engine.Data.GetSprite("icon_social_gog");
            Icon_social_gog_hover = engine.Data.GetSprite("icon_social_gog_hover");
            Icon_social_instagram = engine.Data.GetSprite("icon_social_instagram");
            Icon_social_instagram_hover = engine.Data.GetSprite("icon_social_instagram_hover");
            Icon_social_reddit = engine.Data.GetSprite("icon_social_reddit");
            Icon_social_reddit_hover = engine.Data.GetSprite("icon_social_reddit_hover");
            Icon_social_steam = engine.Data.GetSprite("icon_social_steam");
            Icon_social_steam_hover = engine.Data.GetSprite("icon_social_steam_hover");
            Icon_social_tiktok = engine.Data.GetSprite("icon_social_tiktok");
            Icon_social_tiktok_hover = engine.Data.GetSprite("icon_social_tiktok_hover");
            Icon_social_website = engine.Data.GetSprite("icon_social_website");
            Icon_social_website_hover = engine.Data.GetSprite("icon_social_website_hover");
            Icon_social_x = engine.Data.GetSprite("icon_social_x");
            Icon_social_x_hover = engine.Data.GetSprite("icon_social_x_hover");
            Icon_social_youtube = engine.Data.GetSprite("icon_social_youtube");
            Icon_social_youtube_hover = engine.Data.GetSprite("icon_social_youtube_hover");

            // Must run after the CLogos assignment above and after the sprite lookup set is built.
            // It fills Logos_back and Logos_front, which GetLogo reads.
            GetLogos(engine);
            // The texture lookups come after GetLogos but do not depend on it. The only texture
            // with a dependent step is texture_rbuild_top further down.
            Texture_water = engine.Data.GetTexture("texture_water");
            Texture_caustics = engine.Data.GetTexture("texture_caustics");
            Texture_daytime_morning = engine.Data.GetTexture("texture_daytime_morning");
            Texture_daytime_day = engine.Data.GetTexture("texture_daytime_day");
            Texture_daytime_evening = engine.Data.GetTexture("texture_daytime_evening");
            Texture_daytime_night = engine.Data.GetTexture("texture_daytime_night");
            Texture_road_bottom = engine.Data.GetTexture("texture_road_bottom");
            Texture_road_bottom_round = engine.Data.GetTexture("texture_road_bottom_round");
            Texture_road_top = engine.Data.GetTexture("texture_road_top");
            Texture_road_top_round = engine.Data.GetTexture("texture_road_top_round");

            Texture_rbuild_top = engine.Data.GetTexture("texture_rbuild_top");
            // Built straight from the texture fetched on the previous line, so the two lines must
            // stay in this order. The new sprite is named "sprite_rbuild_top" and does not come
            // from the sprite table.
            Rbuild_top_sprite = new GameSprite(Texture_rbuild_top, engine, "sprite_rbuild_top");
            // Fetched after Rbuild_top_sprite is built. The round variant gets no sprite of its
            // own.
            Texture_rbuild_top_round = engine.Data.GetTexture("texture_rbuild_top_round");
            Texture_rails_top = engine.Data.GetTexture("texture_rails_top");
            Texture_rails_top_round = engine.Data.GetTexture("texture_rails_top_round");

            Texture_terrain_color = engine.Data.GetTexture("texture_terrain_color");
            Texture_terrain_normal = engine.Data.GetTexture("texture_terrain_normal");
            Texture_loading_a = engine.Data.GetTexture("texture_loading_a");
            Texture_loading_b = engine.Data.GetTexture("texture_loading_b");
            // Fetched here in every case. Whether it is also loaded at startup depends on the
            // quality check below, because LoadHdri calls Get on it.
            Texture_brdf = engine.Data.GetTexture("texture_brdf");
            // A soft cast, so HDRI is null if "texture_hdri" is missing or of another type.
            // LoadHdri dereferences it without a check, both at startup (quality 3 and up) and
            // when called from elsewhere.
            HDRI = engine.Data.GetLoadData("texture_hdri") as GameHDRI;

            Sound_buy = new SoundLink(engine.Data, "sound_buy");
            Sound_error = new SoundLink(engine.Data, "sound_error");
            Sound_sell = new SoundLink(engine.Data, "sound_sell");
            Sound_speed_down = new SoundLink(engine.Data, "sound_speed_down");
            Sound_speed_play = new SoundLink(engine.Data, "sound_speed_play");
            Sound_speed_fast = new SoundLink(engine.Data, "sound_speed_fast");
            Sound_speed_fastest = new SoundLink(engine.Data, "sound_speed_fastest");
            Sound_track = new SoundLink(engine.Data, "sound_track");
            Sound_main_menu = new SoundLink(engine.Data, "sound_main_menu");
            Sound_new_city = new SoundLink(engine.Data, "sound_new_city");
            Sound_new_timer = new SoundLink(engine.Data, "sound_new_timer");
            Sound_new_month = new SoundLink(engine.Data, "sound_new_month");
            Sound_new_year = new SoundLink(engine.Data, "sound_new_year");
            Sound_save = new SoundLink(engine.Data, "sound_save");

            // Each sound link is independent of the others, so the split into groups and the order
            // within them do not matter. For example, Sound_city is assigned before Sound_country
            // here, which is the reverse of their declaration order.
            Sound_office = new SoundLink(engine.Data, "sound_office");
            Sound_hub = new SoundLink(engine.Data, "sound_hub");
            Sound_finances = new SoundLink(engine.Data, "sound_finances");
            Sound_task_done = new SoundLink(engine.Data, "sound_task_done");
            Sound_achievement = new SoundLink(engine.Data, "sound_achievement");
            Sound_route_manager = new SoundLink(engine.Data, "sound_route_manager");
            Sound_city = new SoundLink(engine.Data, "sound_city");
            Sound_country = new SoundLink(engine.Data , "sound_country");
            Sound_stats = new SoundLink(engine.Data, "sound_stats");
            Sound_city_port = new SoundLink(engine.Data, "sound_city_port");
            Sound_button_01_hover = new SoundLink(engine.Data, "sound_button_01_hover");
            Sound_button_01_press = new SoundLink(engine.Data, "sound_button_01_press");
            Sound_button_02_hover = new SoundLink(engine.Data, "sound_button_02_hover");
            Sound_button_02_press = new SoundLink(engine.Data, "sound_button_02_press");
            Sound_button_03_hover = new SoundLink(engine.Data, "sound_button_03_hover");
            Sound_button_03_press = new SoundLink(engine.Data, "sound_button_03_press");
            Sound_button_04_hover = new SoundLink(engine.Data, "sound_button_04_hover");
            Sound_button_04_press = new SoundLink(engine.Data, "sound_button_04_press");
            Sound_button_05_hover = new SoundLink(engine.Data, "sound_button_05_hover");
            Sound_button_05_press = new SoundLink(engine.Data, "sound_button_05_press");

            Ambience_land = new SoundLink(engine.Data, "ambience_land");
            Ambience_ocean = new SoundLink(engine.Data, "ambience_ocean");
            Ambience_sattelite = new SoundLink(engine.Data, "ambience_sattelite");
            Ambience_fireworks = new SoundLink(engine.Data, "ambience_fireworks");
            // The argument order is ocean, land, sattelite, fireworks. That differs from the order
            // of the four assignments above, so keep the arguments matched to Initialize's
            // parameters, not to the declaration order.
            engine.Sound_system.Ambience.Initialize(Ambience_ocean.Sound, Ambience_land.Sound, Ambience_sattelite.Sound, Ambience_fireworks.Sound);

            // A soft cast followed by an unchecked Get() on the next line: a missing or mistyped
            // "background_01" throws a NullReferenceException here instead of an
            // InvalidCastException.
            Background_01 = engine.Data.GetLoadData("background_01") as GameSound;
            // Get() is called on the sound asset, and CreateInstance() makes a new instance that
            // is passed to SetBackground.
            engine.Sound_system.SetBackground(Background_01.Get().CreateInstance());

            // The HDRI and BRDF textures are loaded eagerly only at vehicle quality 3 or higher.
            // Below that they are left for LoadHdri to be called later, for example when the
            // setting changes.
            if (Main.Settings.vehicles_quality >= 3)
            {
                // Main.Settings must already be non-null when Initialize runs, because
                // vehicles_quality is read from it in the condition above.
                LoadHdri(engine);
            }

            // Vehicle graphics are generated through GraphicsWrap's task queue, not inline. It
            // must run after Vehicle_graphics has been assigned above, since the lambda reads that
            // array when the task runs.
            GraphicsWrap.AddTask(() => RegenerateVehicleGraphics(engine), true);
            // Each pointer type gets a primary and a secondary sprite. All six sprite names must
            // exist in the data.
            PointerControl.SetGraphics(PointerControl.PointerType.Default, engine.Data.GetSprite("cursor"));
            PointerControl.SetGraphics(PointerControl.PointerType.Hand, engine.Data.GetSprite("cursor_hand"));
            PointerControl.SetGraphics(PointerControl.PointerType.Text, engine.Data.GetSprite("cursor_text"));
            PointerControl.SetSecondaryGraphics(PointerControl.PointerType.Default, engine.Data.GetSprite("cursor_secondary"));
            PointerControl.SetSecondaryGraphics(PointerControl.PointerType.Hand, engine.Data.GetSprite("cursor_hand_secondary"));
            PointerControl.SetSecondaryGraphics(PointerControl.PointerType.Text, engine.Data.GetSprite("cursor_text_secondary"));
        }
        /// <summary>
        /// A linear search by exact, case-sensitive name that returns the first match. It returns
        /// null when nothing matches, so callers must handle a missing currency. It throws if
        /// called before Initialize, while Currencies is still null.
        /// </summary>
        public static CurrencyEntity GetCurrecy(string name)
        {
            // Example: with currencies named "A", "B" and "A", GetCurrecy("A") returns the first
            // entity and never reaches the third.
            for (int a = 0; a < Currencies.Length; a++)
            {
                // String == compares by value and accepts null on either side. A null name
                // therefore matches only an entity whose Name is null, and an entity with a null
                // Name does not throw here.
                if (Currencies[a].Name == name)
                {
                    return Currencies[a];
                }
            }
            // Reached only when no name matched, which includes the case where Currencies is
            // empty.
            return null;
        }
        /// <summary>
        /// Same contract as GetCurrecy: first exact name match, or null when there is none.
        /// </summary>
        public static BuildingEntity GetBuildings(string name)
        {
            // A linear scan, so every call costs time in proportion to the number of buildings. A
            // caller inside a loop repeats the full search each time.
            for (int a = 0; a < Buildings.Length; a++)
            {
                if (Buildings[a].Name == name)
                {
                    return Buildings[a];
                }
            }
            // An empty Buildings array skips the loop and returns null at once.
            return null;
        }
        /// <summary>
        /// Returns the index into Regions, not the entity, and -1 when the name is not found.
        /// Callers that index Regions with the result must check for -1 first.
        /// </summary>
        public static int GetRegionID(string name)
        {
            // Example: with regions named "north" and "south", GetRegionID("south") returns 1 and
            // GetRegionID("east") returns -1.
            for (int a = 0; a < Regions.Length; a++)
            {
                if (Regions[a].Name == name)
                {
                    return a;
                }
            }
            return -1;
        }
        /// <summary>
        /// Unlike GetRegionID, an unknown name gives 0 instead of -1, so a missing logo silently
        /// falls back to the first logo rather than failing. An empty Logos_front also returns 0,
        /// and indexing with it would then throw.
        /// </summary>
        public static int GetLogo(string name)
        {
            // The index is shared with Logos_back, because GetLogos adds back and front sprites in
            // pairs.
            for (int a = 0; a < Logos_front.Length; a++)
            {
                // The name is compared with the front sprite's name. For sprite-table logos a
                // caller must pass the "_front" name; the "_back" name matches nothing and falls
                // back to 0. Example: if the scan found clogo_a and then clogo_b, and CLogos holds
                // one entry, GetLogo("clogo_b_front") gives 1 and that CLogos entry's front name
                // gives 2.
                if (Logos_front[a].Name == name)
                {
                    return a;
                }
            }
            return 0;
        }
        /// <summary>
        /// Runs through GraphicsWrap's task queue (see Initialize). The false argument is passed
        /// through unchanged for every entry.
        /// </summary>
        private static void RegenerateVehicleGraphics(GameEngine engine)
        {
            // Vehicle_graphics is read when the queued task runs, not when it was queued, so the
            // loop uses whatever array is assigned at that moment.
            for (int a = 0; a < Vehicle_graphics.Length; a++)
            {
                // GenerateIfNew is called for every entry with the same arguments. Which entries
                // actually generate anything is decided inside that method.
                Vehicle_graphics[a].GenerateIfNew(engine, false);
            }
        }
        /// <summary>
        /// Collects the company logos into two parallel arrays, where index i of Logos_back and
        /// index i of Logos_front form one logo. Logos from the sprite table come first and CLogos
        /// entities follow. A CLogos entry's logo index is therefore offset by the number of
        /// sprite-table logos found.
        /// </summary>
        private static void GetLogos(GameEngine engine)
        {
            // Each GrowArray starts with capacity 8. The two receive their adds in lockstep, so
            // their counts stay equal.
            var back = new GrowArray<GameSprite>(8);
            var front = new GrowArray<GameSprite>(8);

            // The order of this list sets the index of each sprite-table logo, and so the values
            // that GetLogo returns.
            var sprites = engine.Data.GetSprites();
            for (int a = 0; a < sprites.Count; a++)
            {
                // A sprite counts only if it is a GameSprite, its name contains "clogo_" and ends
                // in "_back", and a GameSprite named with "_front" instead exists. A back sprite
                // without a matching front sprite is skipped, so the two arrays never get out of
                // step. Replace changes every "_back" in the name, not just the suffix, so "_back"
                // elsewhere in a name would look up a different front sprite.
                if (sprites[a] is GameSprite gs && gs.Name.Contains("clogo_") && 
                    gs.Name.EndsWith("_back") && engine.Data.GetSprite(gs.Name.Replace("_back", "_front")) is GameSprite fsp)
                {
                    // The back and front sprites are added together inside the same branch. This
                    // is what keeps index i of both arrays pointing at the same logo.
                    back.Add(gs);
                    front.Add(fsp);
                    // Both halves of a matched logo are flagged Block_gather.
                    gs.Block_gather = true;
                    fsp.Block_gather = true;
                }
            }
            // Example: three matched sprite-table pairs followed by two CLogos entries give arrays
            // of length 5, with the CLogos entries at indices 3 and 4.
            for (int a = 0; a < CLogos.Length; a++)
            {
                // These are added without the null or pairing checks used above, so each CLogos
                // entry is trusted to supply both sprites.
                back.Add(CLogos[a].Sprites_back);
                front.Add(CLogos[a].Sprites_front);
            }
            // The arrays are fixed here and not rebuilt, so logos added to the data after
            // Initialize are not included.
            Logos_back = back.ToArrayOrSelf();
            Logos_front = front.ToArrayOrSelf();
        }
        /// <summary>
        /// Intended to be called repeatedly. Each font grows only when it reports Lacks_space, so
        /// calls on fonts that are not flagged cost little.
        /// </summary>
        public static void UpdateFonts(GameEngine engine)
        {
            // Each call flushes on its own, so when several fonts lack space at once, a flush and
            // a size increase happen once per font, in this order.
            UpdateFont(Font_default, engine);
            UpdateFont(Font_bold, engine);
            UpdateFont(Font_main_menu, engine);
            UpdateFont(Font_world_text, engine);
        }
        /// <summary>
        /// Null fonts are skipped, so this is safe to call before Initialize has assigned the
        /// fonts.
        /// </summary>
        private static void UpdateFont(GameFont font, GameEngine engine)
        {
            // The null check comes first so that Get is never called on a null font. When the font
            // still has space, the method returns before flushing, so the usual case does no draw
            // flush.
            if (font == null || !font.Get(engine).Lacks_space)
            {
                return;
            }
            // Pending draws are flushed before the font is resized, so work already queued is
            // drawn with the old font state.
            GraphicsWrap.FullFlush();
            // Only one size step per call. A font that still lacks space afterwards grows again on
            // the next UpdateFonts call, not in a loop here.
            font.IncreaseSize(engine);
        }
        /// <summary>
        /// The default and bold fonts are set to 1.5 times the given resolution, and the main menu
        /// font to the resolution itself. For example, 2.0 gives 3.0 for default and bold, and 2.0
        /// for the main menu. Font_world_text is not changed here. This throws if called before
        /// Initialize.
        /// </summary>
        public static void ChangeFontResolution(GameEngine engine, float resolution)
        {
            // Flushed first for the same reason as in UpdateFont: draws already queued must not
            // pick up the new font resolution.
            GraphicsWrap.FullFlush();
            // Default and bold get the same factor, which keeps them at equal resolution. Changing
            // one factor without the other would leave the two fonts at different resolutions.
            Font_default.SetResolution(engine, resolution * 1.5f);
            Font_bold.SetResolution(engine, resolution * 1.5f);
            Font_main_menu.SetResolution(engine, resolution);
        }
        /// <summary>
        /// Links the loaded data to a scene's countries and must be called once a scene exists. For
        /// companies, vehicle companies and regions, Get is called with true. For events, the
        /// event's Important flag is passed instead.
        /// </summary>
        public static void UpdateData(GameScene scene)
        {
            // The result of each Get call is not kept here. The call is made only for its effect
            // on the country reference.
            for (int a = 0; a < Companies.Length; a++)
            {
                Companies[a].Country.Get(scene, true);
            }
            for (int a = 0; a < Events.Length; a++)
            {
                // An event can list several countries, and each country reference is resolved
                // separately with the same Important flag.
                for (int b = 0; b < Events[a].Country.Length; b++)
                {
                    Events[a].Country[b].Get(scene, Events[a].Important);
                    // Item can be null after Get, for example for an unimportant event whose
                    // country is not in this scene. Such events are then not attached to any
                    // country. Calling this twice on the same scene adds each event again.
                    Events[a].Country[b].Item?.AddEvent(Events[a]);
                }
            }
            // Resolved in the same way as Companies: one country per vehicle company, always with
            // true.
            for (int a = 0; a < Vehicle_companies.Length; a++)
            {
                Vehicle_companies[a].Country.Get(scene, true);
            }
            for (int a = 0; a < Regions.Length; a++)
            {
                // Like events, a region can list several countries, but each one is resolved with
                // true, whatever the region holds.
                for (int b = 0; b < Regions[a].Country.Length; b++)
                {
                    Regions[a].Country[b].Get(scene, true);
                }
            }
        }
        /// <summary>
        /// Requires HDRI to be non-null (see the soft cast in Initialize). The results of both Get
        /// calls are discarded, so these calls are made only for their loading side effect.
        /// </summary>
        public static void LoadHdri(GameEngine engine)
        {
            HDRI.GetTexture(engine);
            // Runs in the same call as the HDRI load, so every load made through this method
            // covers both the HDRI and Texture_brdf.
            Texture_brdf.Get(engine);
        }
        
        /// <summary>
        /// A public, mutable static array of eight colors. Code that writes into it changes the
        /// palette for every other user.
        /// </summary>
        public static Color[] Random_colors = new Color[]
        {
            ColorUtility.GetColorFromHex("aed4ff"),
            ColorUtility.GetColorFromHex("bfaeff"),
            ColorUtility.GetColorFromHex("f6aeff"),
            ColorUtility.GetColorFromHex("ffaeb0"),
            ColorUtility.GetColorFromHex("ffdeae"),
            ColorUtility.GetColorFromHex("fffeae"),
            ColorUtility.GetColorFromHex("d6ffae"),
            ColorUtility.GetColorFromHex("aeffe7")
        };
    }
}

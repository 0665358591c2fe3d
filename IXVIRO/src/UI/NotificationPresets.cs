/*
 * Builds the clickable notifications shown in the scene's task panel for game events, all on top
 * of GetBase, which styles a fading button that closes itself when pressed. Some notifications are
 * posted at once by the Add methods. Others are queued by callers into the static GrowArray lists
 * and turned into notifications by NewMonth, which empties each list it reads. Initialize must run
 * before any list is touched, and Clear empties the lists and the panel. Pressing a notification
 * usually points scene.tracking at a relevant city or opens a CompanyUI for a company.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Floating;
using JALVOTRO;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using System;

namespace IXVIRO.UI
{
    /// <summary>
    /// Holds only static state, so queued events are shared by every GameScene until Clear or
    /// Initialize resets them.
    /// </summary>
    public static class NotificationPresets
    {
        // control all notifications that only appear once for all companies from a country
        public static GrowArray<Country> Country_changes { get; private set; }

        // control all notifications that appear once per city
        public static GrowArray<CityUser> Level_down { get; private set; }
        /// <summary>
        /// Cities that gained a level, drained by TryAddLevelUp. Its tooltip shows Level - 1 to
        /// Level, so a city must be queued after its level has already risen; Level_down works the
        /// same way with Level + 1.
        /// </summary>
        public static GrowArray<CityUser> Level_up { get; private set; }
        /// <summary>
        /// Read in triples by TryAddDestinationChange: the first entry labels a tooltip row and the
        /// next two are shown as "second → third". Entries must therefore be added three at a time.
        /// </summary>
        public static GrowArray<CityUser> Destination_change { get; private set; }
        /// <summary>
        /// Not drained by NewMonth. It holds the cities that currently have an open trust
        /// notification, so AddTrustLost and AddTrustGained skip such a city until its button is
        /// pressed.
        /// </summary>
        public static GrowArray<CityUser> City_trust { get; private set; }

        // from - by
        public static GrowArray<Company> shares_bought {get; private set;}

        /// <summary>
        /// Drops every queued event, and also the panel's current notifications when the scene has
        /// a task panel. The lists must already exist from Initialize.
        /// </summary>
        public static void Clear(GameScene scene)
        {
            Country_changes.Clear();
            Level_down.Clear();
            Level_up.Clear();
            Destination_change.Clear();
            City_trust.Clear();
            shares_bought.Clear();
            scene.Tasks_ui?.ClearNotifications();
        }

        /// <summary>
        /// Runs each monthly check in a fixed order, so notifications reach the panel in that
        /// order: country trust first, shares bought last.
        /// </summary>
        public static void NewMonth(GameScene scene)
        {
            TryGetCountryTrust(scene);
            TryAddLevelUp(scene);
            TryAddLevelDown(scene);
            TryAddDestinationChange(scene);
            TryAddTourismEvents(scene);
            TryAddSharesBought(scene);
        }

        /// <summary>
        /// Creates empty lists with an initial capacity of 8; calling it again discards anything
        /// queued.
        /// </summary>
        public static void Initialize()
        {
            Country_changes = new GrowArray<Country>(8);
            Level_down = new GrowArray<CityUser>(8);
            Level_up = new GrowArray<CityUser>(8);
            Destination_change = new GrowArray<CityUser>(8);
            City_trust = new GrowArray<CityUser>(8);
            shares_bought = new GrowArray<Company>(8);
        }

        /// <summary>
        /// Builds the shared look and the close behavior. Callers attach their own OnButtonPress
        /// handlers, which run alongside the handler added here that closes the button.
        /// </summary>
        private static Button GetBase(string name, Microsoft.Xna.Framework.Color color, GameEngine engine)
        {
            ControlCollection collection;

            // The settings item preset hands back the child collection that the background and
            // label are transferred into.
            Button _button = ButtonPresets.GetSettingsItem(ContentRectangle.Zero, engine, out collection);
            _button.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content, 0);
            _button.Color = Microsoft.Xna.Framework.Color.White * 0.5f;

            // close animation and fade in
            _button.Opacity = 0;
            _button.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            // bottom ending
            CityUI.AddNewAnimation(collection, color);
            Image back = new Image(ContentRectangle.Stretched, MainData.Panel_gradient_left);
            back.Color = color * 0.25f;
            collection.Transfer(back);

            Label label = LabelPresets.GetDefault(name, engine, color);
            label.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            collection.Transfer(label);

            // Width follows the text: the label width plus four content margins. For example, a
            // 120 px text with a margin of 8 gives 152. Height is the standard button size.
            _button.Size_local = new Microsoft.Xna.Framework.Vector2(label.GetSizeText.X + MainData.Margin_content * 4, MainData.Size_button);

            // behavior
            _button.OnMouseActionPress += () =>
            {
                // A mouse action press closes the notification only when Hotkeys reports the UI
                // close input as pressed.
                if (Hotkeys.UIClosePressed())
                {
                    _button.CloseWithAnimation(true);
                }
            };
            // replace the default open default
            _button.OnButtonPress += () =>
            {
                _button.CloseWithAnimation(true);
            };

            return _button;
        }

        // country trust
        public static void TryGetCountryTrust(GameScene scene)
        {
            if (Country_changes.Count == 0)
            {
                return;
            }

            // Takes a snapshot and empties the queue before building buttons, so each queued
            // country is reported once.
            Country[] _items = Country_changes.ToArray();
            Country_changes.Clear();

            for (int i = 0; i < _items.Length; i++)
            {
                // A country counts as trust earned when its Dominated value equals the player's
                // id, and as trust lost otherwise.
                AddCountryTrust(_items[i], _items[i].Dominated == scene.Session.Player, scene);
            }
        }

        public static void AddCountryTrust(Country country, bool positive, GameScene scene)
        {
            Button _button; 

            if (positive)
            {
                // {country} becomes the country name in the current language. The earned text gets
                // the positive color; the lost text gets the negative one.
                _button = GetBase(Localization.GetTasks("trust_earned").Replace("{country}", country.Name.GetTranslation(Localization.Language)), LabelPresets.Color_positive, scene.Engine);
            }
            else
            {
                _button = GetBase(Localization.GetTasks("trust_lost").Replace("{country}", country.Name.GetTranslation(Localization.Language)), LabelPresets.Color_negative, scene.Engine);
            }

            _button.OnMouseStillTime += () =>
            {
                GeneralTooltips.GetTrust(scene.Engine).AddToControlAuto(_button);
            };
            _button.OnButtonPress += () =>
            {
                // Pressing tracks the city of the country's first capital, or its first city when
                // it has no capitals, and sets the map view to 1.
                scene.tracking = country.Capitals > 0 ? country.GetCapital(0).User : country.Cities[0].User;
                scene.Map.view = 1;
            };

            // The null-conditional skips the notification when the scene has no task panel.
            scene.Tasks_ui?.AddNotification(_button);
        }

        // notification: company merged
        public static void AddCompanyMerged(Company company, Company to, GameScene scene)
        {
            // The text names both companies. Pressing tracks the target company's most important
            // hub city, if it has a hub, and opens the company's panel unless it is already
            // selected.
            Button _button = GetBase(Localization.GetTasks("company_merged").Replace("{company}", company.GetName()).Replace("{to}", to.GetName()), LabelPresets.Color_main, scene.Engine);

            _button.OnButtonPress += () =>
            {
                Hub _hub = to.GetMostImportantHub();

                if (_hub != null)
                {
                    scene.tracking = scene.Cities[_hub.City].User;
                }

                if (!scene.Selection.IsSelected(to))
                {
                    scene.Selection.AddUI(new CompanyUI(to, scene));
                }
            };

            scene.Tasks_ui.AddNotification(_button);
        }

        // notification: company liquidated
        public static void AddCompanyLiquidated(Company company, Company by, GameScene scene)
        {
            // Only the liquidated company is named in the text, but pressing tracks and opens the
            // company given as by.
            Button _button = GetBase(Localization.GetTasks("company_liquidated").Replace("{company}", company.GetName()), LabelPresets.Color_main, scene.Engine);

            _button.OnButtonPress += () =>
            {
                Hub _hub = by.GetMostImportantHub();

                if (_hub != null)
                {
                    scene.tracking = scene.Cities[_hub.City].User;
                }

                if (!scene.Selection.IsSelected(by))
                {
                    scene.Selection.AddUI(new CompanyUI(by, scene));
                }
            };
            scene.Tasks_ui.AddNotification(_button);
        }

        // new shares available
        public static void NewSharesAreAvailable(Company company, GameScene scene)
        {
            // The text has no placeholders. Pressing opens the company's panel unless it is
            // already selected.
            Button _button = GetBase(Localization.GetTasks("company_shares"), LabelPresets.Color_main, scene.Engine);

            _button.OnButtonPress += () =>
            {
                if (!scene.Selection.IsSelected(company))
                {
                    scene.Selection.AddUI(new CompanyUI(company, scene));
                }
            };

            scene.Tasks_ui?.AddNotification(_button);
        }

        // shares of another company were bought
        public static void AddCompanyBought(Company company, Company by, GameScene scene)
        {
            // Pressing focuses the buyer rather than the bought company: it tracks the buyer's
            // most important hub city and opens the buyer's panel.
            Button _button = GetBase(Localization.GetTasks("company_bought").Replace("{company}", company.GetName()).Replace("{by}", by.GetName()), LabelPresets.Color_main, scene.Engine);

            _button.OnButtonPress += () =>
            {
                Hub _hub = by.GetMostImportantHub();

                if (_hub != null)
                {
                    scene.tracking = scene.Cities[_hub.City].User;
                }

                if (!scene.Selection.IsSelected(by))
                {
                    scene.Selection.AddUI(new CompanyUI(by, scene));
                }
            };

            scene.Tasks_ui.AddNotification(_button);
        }

        // notification: new city appeared
        public static void AddNewCity(CityUser city, GameScene scene)
        {
            // The city name is inserted with its icon. Pressing selects the city and tracks it.
            Button _button = GetBase(Localization.GetTasks("new_city").Replace("{city}", city.GetNameWithIcon(scene)), LabelPresets.Color_positive, scene.Engine);

            _button.OnButtonPress += () =>
            {
                city.Select(scene);
                scene.tracking = city;
            };

            scene.Tasks_ui.AddNotification(_button);
        }

        // notification: company went bankrupt
        public static void AddCompanyBankrupt(Company company, GameScene scene)
        {
            Button _button = GetBase(Localization.GetTasks("company_bankrupt").Replace("{company}", company.GetName()), LabelPresets.Color_main, scene.Engine);

            _button.OnButtonPress += () =>
            {
                if (!scene.Selection.IsSelected(company))
                {
                    scene.Selection.AddUI(new CompanyUI(company, scene));
                }
            };

            scene.Tasks_ui.AddNotification(_button);
        }

        // notification: hub was bought out
        public static void AddHubBought(Hub hub, GameScene scene)
        {
            Company _company = scene.Session.Companies[hub.Company];
            // Hub.City indexes the scene's cities, and Hub.Company indexes the session's
            // companies.
            CityUser _city = scene.Cities[hub.City].User;

            Button _button = GetBase(Localization.GetTasks("hub_bought").Replace("{city}", _city.Name), LabelPresets.Color_negative, scene.Engine);

            _button.OnButtonPress += () =>
            {
                _city.Select(scene);
                scene.tracking = _city;
            };

            scene.Tasks_ui.AddNotification(_button);

            // Besides the notification, a confirmation dialog shows the same text with a "locate"
            // button. Its confirm action opens the city panel if needed and tracks the city;
            // cancel does nothing.
            ConfirmUI.Get(Localization.GetTasks("hub_bought").Replace("{city}", _city.Name), null,
                () =>
                {
                    if (!scene.Selection.IsSelected(_city))
                    {
                        scene.Selection.AddUI(new CityUI(_city, scene));
                    }
                    scene.tracking = _city;
                }, () => { }, scene.Engine, Localization.GetGeneral("locate"));
        }

        public static void TryAddLevelDown(GameScene scene)
        {
            if (Level_down.Count == 0)
            {
                return;
            }

            Button _button = GetBase(Localization.GetTasks("cities_shrink"), LabelPresets.Color_negative, scene.Engine);
            // The queue is copied before it is cleared, so the tooltip lambda keeps its own array
            // while the list refills for the next month.
            CityUser[] _items = Level_down.ToArray();
            Level_down.Clear();

            // The tooltip is rebuilt each time the mouse rests on the button.
            _button.OnMouseStillTime += () =>
            {
                TooltipPreset _preset = TooltipPreset.Get(Localization.GetTasks("cities_shrink"), scene.Engine);
                // The description fills in the shrink level and the shrink threshold from the
                // defaults.
                _preset.AddDescription(Localization.GetInfo("city_shrink").
                    Replace("{level}", StrConversions.CleanNumber(MainData.Defaults.City_shrink_level)).
                    Replace("{percent}", StrConversions.Percent((float)MainData.Defaults.City_shrink_threshold)));
                _preset.AddSeparator();

                for (int i = 0; i < _items.Length; i++)
                {
                    // Cities are queued after shrinking, so the old level is Level + 1. For
                    // example, a city now at level 3 shows 4 → 3.
                    _preset.AddStatsLine(_items[i].GetNameWithIcon(scene),
                    "<!cicon_star>" + StrConversions.CleanNumber(_items[i].Level + 1) + " <!cicon_right> <!cicon_star>" + StrConversions.CleanNumber(_items[i].Level));
                }

                _preset.AddToControlAuto(_button);
            };

            scene.Tasks_ui.AddNotification(_button);
        }

        public static void TryAddLevelUp(GameScene scene)
        {
            if (Level_up.Count == 0)
            {
                return;
            }

            Button _button = GetBase(Localization.GetTasks("cities_grow"), LabelPresets.Color_positive, scene.Engine);
            CityUser[] _items = Level_up.ToArray();
            Level_up.Clear();

            _button.OnMouseStillTime += () =>
            {
                TooltipPreset _preset = TooltipPreset.Get(Localization.GetTasks("cities_grow"), scene.Engine);
                _preset.AddDescription(Localization.GetInfo("city"));
                _preset.AddSeparator();

                for (int i = 0; i < _items.Length; i++)
                {
                    // A city now at level 5 shows 4 → 5.
                    _preset.AddStatsLine(_items[i].GetNameWithIcon(scene),
                    "<!cicon_star>" + StrConversions.CleanNumber(_items[i].Level - 1) + " <!cicon_right> <!cicon_star>" + StrConversions.CleanNumber(_items[i].Level));
                }

                _preset.AddToControlAuto(_button);
            };

            scene.Tasks_ui.AddNotification(_button);
        }

        public static void TryAddDestinationChange(GameScene scene)
        {
            if (Destination_change.Count == 0)
            {
                return;
            }

            Button _button = GetBase(Localization.GetTasks("destination_change"), LabelPresets.Color_main, scene.Engine);
            CityUser[] _items = Destination_change.ToArray();
            Destination_change.Clear();

            _button.OnMouseStillTime += () =>
            {
                TooltipPreset _preset = TooltipPreset.Get(Localization.GetTasks("destination_change"), scene.Engine);
                _preset.AddDescription(Localization.GetInfo("destination_last").Replace("{percent}", StrConversions.Percent((float)MainData.Defaults.City_destination_change)));
                _preset.AddSeparator();

                // Steps by three over the snapshot; for example, six entries give two rows.
                for (int i = 0; i < _items.Length; i += 3)
                {
                    _preset.AddStatsLine(_items[i].GetNameWithIcon(scene),
                    _items[i + 1].GetNameWithIcon(scene) + " <!cicon_right> " + _items[i + 2].GetNameWithIcon(scene));
                }

                _preset.AddToControlAuto(_button);
            };

            scene.Tasks_ui.AddNotification(_button);
        }

        public static void TryAddSharesBought(GameScene scene)
        {
            if (shares_bought.Count == 0)
            {
                return;
            }

            // Entries come in pairs: first the company whose shares were bought, then the buyer.
            // Each pair gets its own notification instead of one grouped button.
            for (int i = 0; i < shares_bought.Count; i += 2)
            {
                Company _from = shares_bought[i];
                Company _by = shares_bought[i + 1];

                // Uses the negative color. Pressing opens the panel of the company whose shares
                // were bought.
                Button _button = GetBase(Localization.GetTasks("company_bought_shares").Replace("{company}", _by.GetName()).Replace("{from}", _from.GetName()), LabelPresets.Color_negative, scene.Engine);

                _button.OnButtonPress += () =>
                {
                    if (!scene.Selection.IsSelected(_from))
                    {
                        scene.Selection.AddUI(new CompanyUI(_from, scene));
                    }
                };

                scene.Tasks_ui.AddNotification(_button);
            }

            // Cleared after the loop, because the loop reads the live list rather than a copy.
            shares_bought.Clear();
        }

        public static void TryAddTourismEvents(GameScene scene)
        {
            // Discover mode gets no event notifications.
            if (scene.Settings.Game_mode == GameMode.Discover)
            {
                return;
            }

            // all destinations of the player
            GrowArray<byte> _countries = new GrowArray<byte>(8);
            GrowArray<EventEntity> _events = new GrowArray<EventEntity>(8);
            Company _player = scene.Session.GetPlayer();
            
            // Collects the country ids of every destination of every city that holds one of the
            // player's hubs.
            for (int i = 0; i < _player.Hubs; i++)
            {
                Hub _hub = _player.GetHub(i);
                CityUser _city = scene.Cities[_hub.City].User;

                for (int j = 0; j < _city.Destinations.Items.Count; j++)
                {
                    _countries.AddSingle(_city.Destinations.Items[j].Destination.Country_id);
                }
            }

            // now get all events with matching months
            for (int i = 0; i < _countries.Count; i++)
            {
                Country _country = scene.Countries[_countries[i]];

                for (int j = 0; j < _country.Events.Length; j++)
                {
                    if (_country.Events[j].Month == scene.Session.Month)
                    {
                        // An event matches when its month is the current month and its year is
                        // either the current year or 0. A year of 0 therefore matches every year.
                        if (_country.Events[j].Year == scene.Session.Year || _country.Events[j].Year == 0)
                        {
                            _events.AddSingle(_country.Events[j]);
                        }
                    }
                }
            }

            // No matching events means no notification.
            if (_events.Count == 0)
            {
                return;
            }

            Button _button = GetBase(Localization.GetTasks("new_events"), LabelPresets.Color_main, scene.Engine);

            _button.OnMouseStillTime += () =>
            {
                TooltipPreset _preset = TooltipPreset.Get(Localization.GetTasks("destination_change"), scene.Engine);
                _preset.AddDescription(Localization.GetInfo("event"));
                _preset.AddSeparator();

                for (int i = 0; i < _events.Count; i++)
                {
                    EventEntity _event = _events[i];
                    // Each row shows the event name with its translation, and its tourism value as
                    // a percent change. Tourism is divided by 100, so 15 becomes 0.15.
                    _preset.AddStatsLine($"<!cl:{_event.Name}:{_event.Translated_name}>",
                    StrConversions.PercentChange(_event.Tourism / 100f));
                }

                _preset.AddToControlAuto(_button);
            };

            scene.Tasks_ui.AddNotification(_button);
        }

        // city that lost country trust
        public static void AddTrustLost(CityUser city, GameScene scene)
        {
            // The lock guards City_trust, which the press handler also locks when it removes the
            // city.
            lock(City_trust)
            {
                // A city that already has a trust notification gets no second one, whether the
                // change is a loss or a gain.
                if (City_trust.Contains(city))
                {
                    return;
                }
                City_trust.AddSingle(city);

                Button _button = GetBase(Localization.GetTasks("trust_lost").Replace("{country}", city.GetNameWithIcon(scene)), LabelPresets.Color_negative, scene.Engine);

                _button.OnButtonPress += () =>
                {
                    lock (City_trust)
                    {
                        // Pressing frees the city, so a later trust change can notify again.
                        City_trust.Remove(city);
                    }
                    city.Select(scene);
                    scene.tracking = city;
                };

                scene.Tasks_ui.AddNotification(_button);
            }
        }

        // city that gained country trust
        public static void AddTrustGained(CityUser city, GameScene scene)
        {
            // Same as AddTrustLost but with the earned text and the positive color; both methods
            // share City_trust.
            lock(City_trust)
            {
                if (City_trust.Contains(city))
                {
                    return;
                }
                City_trust.AddSingle(city);

                Button _button = GetBase(Localization.GetTasks("trust_earned").Replace("{country}", city.GetNameWithIcon(scene)), LabelPresets.Color_positive, scene.Engine);

                _button.OnButtonPress += () =>
                {
                    lock(City_trust)
                    {
                        City_trust.Remove(city);
                    }
                    city.Select(scene);
                    scene.tracking = city;
                };

                scene.Tasks_ui.AddNotification(_button);
            }
        }
    }
}

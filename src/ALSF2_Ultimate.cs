/*
 * Builds fixed approach light chains and one helipad strobe from hard-coded coordinates, then
 * animates and draws them on every game tick. The constructor lays out the light points. The first
 * tick finds the flare texture, reads the ini, builds the NativeUI menu and starts the enabled
 * systems. Each later tick processes the menu and samples camera, FOV, clock and pause state once
 * in UpdateFrameState. Every running system then turns per-light flash envelopes into DrawLight
 * calls, which emit a native ground light near the camera and a pooled, frame-budgeted glow sprite
 * for distant viewing. Menu changes write straight back to the ini.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;

namespace GTA.Aviation
{
    // Inside GTA, the name Math would find the namespace GTA.Math before System.Math.
    using Math = System.Math;

    // =====================================================================
    //  DATENKLASSEN – beschreiben EIN Lichtsystem (hier: ein Rabbit)
    // =====================================================================

    /// <summary>
    /// Rein deklarative Beschreibung eines Rabbit-Systems.
    /// </summary>
    public class SystemDef
    {
        /// <summary>
        /// Display name, and after spaces become underscores, the ini key under SYSTEMS.
        /// </summary>
        public string Name;
        /// <summary>
        /// First light of the chain; for a helipad the single light position.
        /// </summary>
        public Vector3 Start;
        /// <summary>
        /// Direction target of the chain; lights are laid from Start toward here at fixed spacing
        /// and may stop short of it by up to one spacing.
        /// </summary>
        public Vector3 End;
        /// <summary>
        /// Points that flash together with the last chain light; never null after construction.
        /// </summary>
        public List<Vector3> Extras;
        /// <summary>
        /// Switches the system to one light and the strobe timing instead of the chain.
        /// </summary>
        public bool IsHelipad;

        public SystemDef(string name, Vector3 start, Vector3 end, List<Vector3> extras, bool isHelipad = false)
        {
            Name = name;
            Start = start;
            End = end;
            // A null extras list becomes empty, so BuildLightPoints can enumerate it without a
            // check.
            Extras = extras ?? new List<Vector3>();
            IsHelipad = isHelipad;
        }
    }

    /// <summary>
    /// One drawable light with its own cached line-of-sight result, so the raycast runs at most
    /// once per interval per light.
    /// </summary>
    public class LightPoint
    {
        public Vector3 Position;
        /// <summary>
        /// Last raycast result; reused by IsOccluded until NextOcclusionCheck passes.
        /// </summary>
        public bool Occluded;
        public int NextOcclusionCheck; // Game.GameTime, gedrosselter Sichtlinien-Check

        public LightPoint(Vector3 pos) { Position = pos; }
    }

    /// <summary>
    /// Runtime state of one SystemDef: user choice, animation clock and the light points built from
    /// the definition.
    /// </summary>
    public class ActiveSystem
    {
        public SystemDef Definition;
        public bool Enabled;           // vom Nutzer gewählt
        public bool Running;           // Rabbit-Sequenz aktiv
        public bool StopPending;       // Ausschalten nach Abschluss des gerade laufenden Zyklus
        /// <summary>
        /// Compared with the current cycle index; the chain keeps drawing while cycle &lt;= this
        /// value.
        /// </summary>
        public int StopAfterCycle;     // letzter noch laufender Zyklus-Index
        /// <summary>
        /// All flash timing is measured from here, so restarting resets the sequence to its first
        /// light.
        /// </summary>
        public int CycleStart;         // Game.GameTime des Zyklus-Starts
        /// <summary>
        /// Ordered chain lights, index 0 at Start; for a helipad it holds the one strobe light.
        /// </summary>
        public List<LightPoint> Rabbit = new List<LightPoint>();
        public List<LightPoint> Extras = new List<LightPoint>();
    }

    // =====================================================================
    //  HAUPTKLASSE
    // =====================================================================
    public class ALSF2_Ultimate : Script
    {
        // ----------------------------- Konstanten ------------------------
        private const float LightSpacing = 30f;            // Rabbit-Abstand in Metern
        private const int CycleMs = 500;                   // Takt des progressiven Rabbit-Zuges
        private const float FlashDecayMs = 28f;            // Leuchtdichte-Abklingkonstante (exp.)
        private const float FlashCutoffMs = 110f;          // Blitz nach ~4 Einheiten als aus behandeln

        private const float GroundLightMaxDistance = 600f; // Bodenreflex per Entfernung deaktivieren
        private const float FlareMaxDistance = 8000f;      // Fernsicht-Flare darüber hinaus deaktiviert
        private const float OcclusionMaxDistance = 1500f;  // ab hier nur noch Rangecheck statt Raycast
        private const int OcclusionCheckIntervalMs = 120;  // gedrosselter Sichtlinien-Cache pro Licht
        private const int MaxSpritesPerFrame = 96;         // fester Performance-Deckel für Flare-Sprites

        /// <summary>
        /// Helipad timing: 5 flashes of 200 ms each (100 on, 100 off) plus a 1000 ms pause give a
        /// 2000 ms period.
        /// </summary>
        private const int HelipadFlashCount = 5;
        private const int HelipadFlashIntervalMs = 100;
        private const int HelipadCyclePauseMs = 1000;
        /// <summary>
        /// Scales the helipad envelope, so its peak reaches half the chain flash.
        /// </summary>
        private const float HelipadIntensityFactor = 0.5f;

        /// <summary>
        /// Resolved against the script's BaseDirectory by ConfigPath.
        /// </summary>
        private const string ConfigFileName = "ALSF2_Rabbit_Config.ini";

        // ----------------------------- Zustand ---------------------------
        private MenuPool _menuPool;
        private UIMenu _mainMenu;
        private ScriptSettings _config;
        private bool _initialized;

        // Konfigurierbare Werte (UI-/INI-gekoppelt)
        private float _lightIntensity = 40f;       // Helligkeit des Bodenlichts (List-Item)
        /// <summary>
        /// Always kept at 0.6 × _lightIntensity, e.g. 40 gives 24; recomputed wherever intensity
        /// changes.
        /// </summary>
        private float _lightRange = 24f;
        private bool _flareEnabled = true;         // Fernsicht-Glow ein/aus
        private float _flareSize = 45f;            // Größe des Glows in Bildschirm-Pixeln bei FOV 50
        private Color _flareColor = Color.FromArgb(215, 230, 255);
        private Color _groundColor = Color.FromArgb(220, 232, 255);
        private bool _dimByDay = true;             // tagsüber leichte Dämpfung (echtes Verhalten)

        /// <summary>
        /// Set on the first tick; every pooled sprite is created from this path.
        /// </summary>
        private string _flarePath;
        /// <summary>
        /// False disables all glow drawing and adds a note to the menu.
        /// </summary>
        private bool _flareAvailable;
        private Keys _openKey = Keys.F6;

        // Rabbit-Systeme (eiserne Regel: Koordinaten im Code, nie via UI änderbar)
        private readonly List<ActiveSystem> _systems = new List<ActiveSystem>();

        // Performance-Pools
        private readonly List<CustomSprite> _spritePool = new List<CustomSprite>();
        /// <summary>
        /// Sprites handed out in the current frame; reset to 0 each tick so the pool is reused from
        /// its start.
        /// </summary>
        private int _spritesUsed;
        /// <summary>
        /// Per-frame camera data shared by DrawLight and IsOccluded; valid only after
        /// UpdateFrameState ran in the same tick.
        /// </summary>
        private Vector3 _camPos;
        private float _fovScale = 1f;
        private float _dayFactor = 1f;
        private bool _drawFlaresThisFrame;

        // =================================================================
        public ALSF2_Ultimate()
        {
            // Light points are built before any config is read, since they depend only on the
            // fixed coordinates.
            InitData();

            Tick += OnTick;
            KeyDown += OnKeyDown;
            Aborted += OnAborted;
        }

        private void InitData()
        {
            // Unveränderlicher Code-Block: Pixel-genaue Koordinaten (keine zufälligen Abweichungen!)
            _systems.Add(CreateSys("RWY 21",
                new Vector3(-1289.786f, -2130.398f, 18.3412f),
                new Vector3(-1367.522f, -2264.768f, 12.9708f),
                new List<Vector3>
                {
                    new Vector3(-1381.882f, -2256.471f, 13.0934f),
                    new Vector3(-1353.270f, -2273.027f, 13.0067f),
                }));

            // Chain systems: a start, an end and two extras each; the order here is also the menu
            // and ini order.
            _systems.Add(CreateSys("RWY 12L",
                new Vector3(-1893.238f, -2627.311f, 16.2246f),
                new Vector3(-1683.225f, -2748.622f, 16.6532f),
                new List<Vector3>
                {
                    new Vector3(-1546.568f, -2810.301f, 13.0490f),
                    new Vector3(-1560.656f, -2834.856f, 13.2250f),
                }));

            _systems.Add(CreateSys("RWY 12R",
                new Vector3(-1980.345f, -2771.539f, 16.2275f),
                new Vector3(-1761.650f, -2897.798f, 16.5196f),
                new List<Vector3>
                {
                    new Vector3(-1613.529f, -2966.301f, 13.0933f),
                    new Vector3(-1627.647f, -2990.853f, 13.1020f),
                }));

            _systems.Add(CreateSys("RWY 33L",
                new Vector3(-727.5143f, -3494.984f, 16.215679f),
                new Vector3(-1016.002f, -3328.543f, 12.9704f),
                new List<Vector3>
                {
                    new Vector3(-1022.692749f, -3340.109375f, 12.970486f),
                    new Vector3(-1008.532166f, -3315.622803f, 12.970474f),
                }));

            _systems.Add(CreateSys("RWY 33R",
                new Vector3(-645.796082f, -3348.748535f, 16.225260f),
                new Vector3(-935.611450f, -3180.282715f, 12.970436f),
                new List<Vector3>
                {
                    new Vector3(-942.3239f, -3191.825f, 12.9704379f),
                    new Vector3(-928.1666f, -3167.324f, 12.9704390f),
                }));

            // Start equals End, but the helipad branch in BuildLightPoints uses only Start and
            // skips extras.
            _systems.Add(CreateSys("Strawberry Heli",
                new Vector3(312.813416f, -1451.306396f, 46.000099f),
                new Vector3(312.813416f, -1451.306396f, 46.000099f),
                null,
                isHelipad: true));
        }

        /// <summary>
        /// Wraps a definition in runtime state and builds its light points at once; the system
        /// starts disabled and not running.
        /// </summary>
        private ActiveSystem CreateSys(string name, Vector3 start, Vector3 end, List<Vector3> extras, bool isHelipad = false)
        {
            var sys = new ActiveSystem
            {
                Definition = new SystemDef(name, start, end, extras, isHelipad),
            };
            BuildLightPoints(sys);
            return sys;
        }

        /// <summary>
        /// Every point is lifted 0.5 m above the given coordinate. Chain example: a 155 m run gives
        /// count = 155/30 = 5, so six lights at 0, 30, 60, 90, 120 and 150 m along the start-to-end
        /// direction.
        /// </summary>
        private static void BuildLightPoints(ActiveSystem sys)
        {
            var d = sys.Definition;
            if (d.IsHelipad)
            {
                // Heli: ein einzelner Lichtpunkt
                sys.Rabbit.Add(new LightPoint(d.Start + new Vector3(0f, 0f, 0.5f)));
                return;
            }

            float total = d.Start.DistanceTo(d.End);
            Vector3 dir = (d.End - d.Start).Normalized;
            // Truncation drops the remainder, so a run shorter than 30 m still gets a single light
            // at Start.
            int count = (int)(total / LightSpacing); // reicht bis Ende (inkl.)
            for (int i = 0; i <= count; i++)
                sys.Rabbit.Add(new LightPoint(d.Start + dir * (i * LightSpacing) + new Vector3(0f, 0f, 0.5f)));

            foreach (var p in d.Extras)
                sys.Extras.Add(new LightPoint(p + new Vector3(0f, 0f, 0.5f)));
        }

        // --------------------------------------------------------- Config
        private string ConfigPath => Path.Combine(BaseDirectory, ConfigFileName);

        /// <summary>
        /// Must run before SetupMenu, because the menu items read Enabled, intensity and size from
        /// the loaded values. Missing keys fall back to the given defaults; the file is written
        /// once with them when it did not exist yet.
        /// </summary>
        private void LoadConfig()
        {
            bool created = !File.Exists(ConfigPath);
            _config = ScriptSettings.Load(ConfigPath);

            _openKey = _config.GetValue<Keys>("SETTINGS", "MenuKey", Keys.F6);
            _lightIntensity = _config.GetValue<float>("SETTINGS", "Brightness", 40f);
            // Range is not stored in the ini; it is always derived from brightness.
            _lightRange = _lightIntensity * 0.6f;
            _flareEnabled = _config.GetValue<bool>("SETTINGS", "FarGlow", true);
            _flareSize = _config.GetValue<float>("SETTINGS", "FarGlowSize", 45f);
            _dimByDay = _config.GetValue<bool>("SETTINGS", "DimByDay", true);
            _flareColor = ParseColor(_config.GetValue<string>("SETTINGS", "FlareColor", "215,230,255"), _flareColor);
            _groundColor = ParseColor(_config.GetValue<string>("SETTINGS", "GroundLightColor", "220,232,255"), _groundColor);

            foreach (var sys in _systems)
                sys.Enabled = _config.GetValue<bool>("SYSTEMS", Key(sys), false);

            if (created) SaveConfig();
        }

        /// <summary>
        /// Called after every menu change; returns early until LoadConfig has created _config.
        /// </summary>
        private void SaveConfig()
        {
            if (_config == null) return;

            _config.SetValue("SETTINGS", "MenuKey", _openKey);
            _config.SetValue("SETTINGS", "Brightness", _lightIntensity);
            _config.SetValue("SETTINGS", "FarGlow", _flareEnabled);
            _config.SetValue("SETTINGS", "FarGlowSize", _flareSize);
            _config.SetValue("SETTINGS", "DimByDay", _dimByDay);
            _config.SetValue("SETTINGS", "FlareColor", $"{_flareColor.R},{_flareColor.G},{_flareColor.B}");
            _config.SetValue("SETTINGS", "GroundLightColor", $"{_groundColor.R},{_groundColor.G},{_groundColor.B}");

            foreach (var sys in _systems)
                _config.SetValue("SYSTEMS", Key(sys), sys.Enabled);

            _config.Save();
        }

        /// <summary>
        /// "RWY 21" becomes "RWY_21"; a rename in InitData changes the key, and the old entry is no
        /// longer read.
        /// </summary>
        private static string Key(ActiveSystem sys) => sys.Definition.Name.Replace(" ", "_");

        /// <summary>
        /// Expects "R,G,B". Too few parts, non-numbers or values outside 0–255 make Color.FromArgb
        /// or int.Parse throw, and the previous color is returned; extra parts are ignored.
        /// </summary>
        private static Color ParseColor(string s, Color fallback)
        {
            try
            {
                var p = s.Split(',');
                return Color.FromArgb(int.Parse(p[0].Trim()), int.Parse(p[1].Trim()), int.Parse(p[2].Trim()));
            }
            catch { return fallback; }
        }

        // --------------------------------------------------------- Menü
        private void SetupMenu()
        {
            _menuPool = new MenuPool();
            _mainMenu = new UIMenu("ALSF-2 Ultimate", "Airport Lighting System");
            _menuPool.Add(_mainMenu);

            // ---- Systeme an/aus (Rabbit-Nachlaufregel beim Ausschalten greift Tick-basiert)
            foreach (var sys in _systems)
            {
                // Checkbox per system; its initial state comes from the ini loaded just before.
                var cb = new UIMenuCheckboxItem(sys.Definition.Name, sys.Enabled,
                    "Schaltet das Lichtsystem AN/AUS. Das Rabbit schaltet erst nach Abschluss der Sequenz aus.");
                _mainMenu.AddItem(cb);
                cb.CheckboxEvent += (sender, isChecked) =>
                {
                    sys.Enabled = isChecked;
                    // Switching off only requests a stop for chains; RunRabbitSequence ends them
                    // after the running cycle.
                    if (isChecked) StartSystem(sys); else StopSystem(sys);
                    SaveConfig();
                };
            }

            // ---- Bodenlicht-Helligkeit
            var bright = new List<object> { 20, 40, 80, 150, 300 };
            // A brightness not in the list, e.g. 50 from the ini, selects index 1 (40) on screen
            // while the stored value stays 50 until the list is changed.
            int brightIdx = bright.IndexOf((int)_lightIntensity);
            var itemBright = new UIMenuListItem("Helligkeit (Bodenlicht)", bright, brightIdx < 0 ? 1 : brightIdx);
            _mainMenu.AddItem(itemBright);

            // ---- Fernsicht-Flare
            var farCb = new UIMenuCheckboxItem("Fernsicht-Glow", _flareEnabled,
                "Blendet den Xenon-Blitz als Lens-Flare ein – sichtbar über mehrere Kilometer.");
            _mainMenu.AddItem(farCb);
            farCb.CheckboxEvent += (sender, isChecked) => { _flareEnabled = isChecked; SaveConfig(); };

            // ---- Flare-Größe
            var sizes = new List<object> { 20, 30, 45, 60, 80, 110 };
            int sizeIdx = sizes.IndexOf((int)_flareSize);
            // Unknown sizes show index 2, which is 45.
            var itemSize = new UIMenuListItem("Glow-Größe", sizes, sizeIdx < 0 ? 2 : sizeIdx);
            _mainMenu.AddItem(itemSize);

            var dimCb = new UIMenuCheckboxItem("Tagsüber dimmen", _dimByDay,
                "Tagsüber wirken Blitze schwächer – wie in echt.");
            _mainMenu.AddItem(dimCb);
            dimCb.CheckboxEvent += (sender, isChecked) => { _dimByDay = isChecked; SaveConfig(); };

            // One handler for both list items; the selected object is unboxed back to int before
            // conversion to float.
            _mainMenu.OnListChange += (sender, item, index) =>
            {
                if (item == itemBright)
                {
                    _lightIntensity = (int)item.Items[index];
                    _lightRange = _lightIntensity * 0.6f;
                }
                else if (item == itemSize)
                {
                    _flareSize = (int)item.Items[index];
                }
                SaveConfig();
            };

            // With no texture the menu entry says so, which is why the file check must run before
            // SetupMenu.
            string flareNote = _flareAvailable ? "" : " – flare.png fehlt, Glow deaktiviert!";
            _mainMenu.AddItem(new UIMenuItem("Menü-Taste", $"Aktuell: {_openKey} (Ändern in {ConfigFileName}){flareNote}"));

            _menuPool.RefreshIndex();
        }

        // --------------------------------------------------------- Systeme
        private void StartSystem(ActiveSystem sys)
        {
            sys.StopPending = false;
            if (sys.Running) return;
            sys.Running = true;
            sys.CycleStart = Game.GameTime;
        }

        private void StopSystem(ActiveSystem sys)
        {
            // The helipad stops at once; chains keep their clock and finish the current cycle.
            if (!sys.Running) return;
            if (sys.Definition.IsHelipad)
            {
                sys.Running = false; // Heli-Blitz: keine Kette, sofort aus
                return;
            }
            sys.StopPending = true;
            // Example: 1730 ms after CycleStart gives 3, so the chain runs until elapsed reaches
            // 2000 ms and cycle 4 stops it.
            sys.StopAfterCycle = (Game.GameTime - sys.CycleStart) / CycleMs; // letzter angezeigter Zyklus
        }

        // =================================================================
        //  Tick
        // =================================================================
        private void OnTick(object sender, EventArgs e)
        {
            // Setup is deferred to the first tick; order matters: texture check, config, menu
            // (uses both), then starting enabled systems.
            if (!_initialized)
            {
                _flarePath = Path.Combine(BaseDirectory, "ALSF2", "flare.png");
                _flareAvailable = File.Exists(_flarePath);
                LoadConfig();
                SetupMenu();
                foreach (var sys in _systems)
                    if (sys.Enabled) StartSystem(sys);
                _initialized = true;
            }

            _menuPool.ProcessMenus(); // responsiv auch bei pausiertem Spiel – nie mit Game.IsPaused kombinieren!

            // Must precede drawing, since it resets the sprite budget and fixes camera, FOV and
            // day values for this tick.
            UpdateFrameState();

            foreach (var sys in _systems)
            {
                if (!sys.Running) continue;
                if (sys.Definition.IsHelipad) RunHelipadStrobe(sys);
                else RunRabbitSequence(sys);
            }
        }

        /// <summary>
        /// Gathers values once per tick that every DrawLight call reuses.
        /// </summary>
        private void UpdateFrameState()
        {
            _spritesUsed = 0;

            _camPos = Function.Call<Vector3>(Hash.GET_FINAL_RENDERED_CAM_COORD);
            float fov = Function.Call<float>(Hash.GET_FINAL_RENDERED_CAM_FOV);
            // A FOV below 1 is treated as 50, which also prevents dividing by zero.
            if (fov < 1f) fov = 50f;
            // Glow scales inversely with FOV: 25° gives 2, 100° gives 0.5 clamped up to 0.6.
            _fovScale = Clamp(50f / fov, 0.6f, 4f);

            // Tageszeit-Dämpfung (in echt ist die ALSF-2 tagsüber eingeschaltet, aber man sieht die Blitze kaum)
            if (_dimByDay)
            {
                int h = Function.Call<int>(Hash.GET_CLOCK_HOURS);
                int m = Function.Call<int>(Hash.GET_CLOCK_MINUTES);
                // Clock as fractional hours, e.g. 06:30 gives 6.5.
                float t = h + m / 60f;
                // 05–07 und 19–21 Übergang, 07–19 voll, Nacht gedimmt
                float dayAmt;
                if (t < 5f || t >= 21f) dayAmt = 0f;
                else if (t < 7f) dayAmt = (t - 5f) / 2f;
                else if (t < 19f) dayAmt = 1f;
                else dayAmt = 1f - (t - 19f) / 2f;
                // Example at 06:00: dayAmt = (6 − 5)/2 = 0.5, so _dayFactor = 0.75. It only scales
                // glow alpha, not the ground light.
                _dayFactor = 1f - 0.5f * dayAmt; // tagsüber max. 50 % schwächer
            }
            else _dayFactor = 1f;

            bool paused = Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE);
            bool fadedOut = Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT);
            // Glow is skipped when disabled, without a texture, in the pause menu or with the
            // screen faded out; ground lights are still drawn.
            _drawFlaresThisFrame = _flareEnabled && _flareAvailable && !paused && !fadedOut;
        }

        /// <summary>
        /// Progressiver Zug (Rabbit): jeder Scheinwerfer startet seinen Blitz um (Index × 500/N) ms versetzt.
        /// Das ergibt den typischen AGL-2 „Lauflicht von Punkt zu Punkt".
        /// </summary>
        private void RunRabbitSequence(ActiveSystem sys)
        {
            // Each light gets a 500/n ms slot. With n = 6 the slot is 83.3 ms, so the last light
            // fires at 416.7 ms into each cycle.
            int n = sys.Rabbit.Count;
            if (n == 0) return;

            // Game time relative to CycleStart; the cycle index selects the stop point, the
            // remainder drives flash timing.
            int elapsed = Game.GameTime - sys.CycleStart;
            int cycle = elapsed / CycleMs;
            float inCycle = elapsed % CycleMs;

            // Nachlaufregel beim manuellen Ausschalten: erst NACH Abschluss des aktuellen Zyklus für alle
            if (sys.StopPending && cycle > sys.StopAfterCycle)
            {
                sys.Running = false;
                sys.StopPending = false;
                return;
            }

            float segment = (float)CycleMs / n;
            for (int i = 0; i < n; i++)
            {
                // Lichter an Index i starten ihren Blitz um i*segment versetzt (Rabbit-Zug)
                float age = inCycle - i * segment;
                // Keeps a late light's flash from the previous cycle visible. Example with n = 6
                // at 20 ms in cycle 2: light 5 has age 20 − 416.7 + 500 = 103.3 ms, envelope about
                // 0.025, still drawn. In cycle 0 no earlier flash exists, so it is skipped.
                if (age < 0f && cycle > 0) age += CycleMs; // nahtloser Wraparound in den nächsten Zyklus
                float env = FlashEnvelope(age);
                if (env > 0f)
                    DrawLight(sys.Rabbit[i], env);
            }

            // Nose Bar Left/Right leuchtet als letzter Scheinwerfer der Kette
            if (sys.Extras.Count > 0)
            {
                // Uses the last chain light's age, so extras flash exactly with it.
                float age = inCycle - (n - 1) * segment;
                if (age < 0f && cycle > 0) age += CycleMs;
                float env = FlashEnvelope(age);
                if (env > 0f)
                    foreach (var extra in sys.Extras) DrawLight(extra, env);
            }
        }

        /// <summary>
        /// Helipad-Strobe: 5 aufeinanderfolgende Blitze à 100 ms,
        /// danach 1 s aus, Wiederholung. Nur ein Lichtpunkt, keine Kette.
        /// </summary>
        private void RunHelipadStrobe(ActiveSystem sys)
        {
            // A single light on a 2000 ms period; position inside the period decides flash or
            // pause.
            if (sys.Rabbit.Count == 0) return;
            int oneFlash = 200; // 100 ms an + 100 ms aus
            int cycleMs = HelipadFlashCount * oneFlash + HelipadCyclePauseMs;
            int pos = (Game.GameTime - sys.CycleStart) % cycleMs;
            if (pos >= HelipadFlashCount * oneFlash) return; // Pause nach den 5 Blitzen
            // Inside the flash block, the first 100 ms of each 200 ms step are lit.
            int phase = pos % oneFlash;
            if (phase < HelipadFlashIntervalMs)
            {
                // Falls linearly from 1 to 0.6 over the 100 ms. Example: phase 50 gives 0.8, and
                // after the 0.5 factor 0.4.
                float env = 0.6f + 0.4f * (1f - phase / (float)HelipadFlashIntervalMs);
                // The helipad glow is drawn at 60 % of the chain sprite size.
                DrawLight(sys.Rabbit[0], env * HelipadIntensityFactor, shrinkGlow: true);
            }
        }

        /// <summary>
        /// Exponentielles Abklingen der Leuchtdichte (kurz, scharf),
        /// dann hartes Cutoff.
        /// </summary>
        private static float FlashEnvelope(float ageMs)
        {
            // Values: age 0 gives 1, 28 ms gives 0.37, 110 ms about 0.02; older or negative ages
            // give 0, so callers draw nothing.
            if (ageMs < 0f || ageMs > FlashCutoffMs) return 0f;
            return (float)Math.Exp(-ageMs / FlashDecayMs);
        }

        /// <summary>
        /// Draws one light for this frame: a native ground light within 600 m, and a glow sprite if
        /// glow is active, in range, not occluded, on screen and bright enough.
        /// </summary>
        private void DrawLight(LightPoint lp, float intensityFactor, bool shrinkGlow = false)
        {
            Vector3 pos = lp.Position;
            float distToCam = _camPos.DistanceTo(pos);

            // ---- nahes Bodenlicht (natives DrawLightWithRange)
            if (distToCam < GroundLightMaxDistance)
            {
                // Floors keep a fading flash visible: with brightness 40 and factor 0.02 the
                // intensity would be 0.8 but becomes 5.
                float baseIntensity = Math.Max(_lightIntensity * intensityFactor, 5f);
                float baseRange = Math.Max(_lightRange * intensityFactor, 8f);
                Function.Call(Hash.DRAW_LIGHT_WITH_RANGE, pos.X, pos.Y, pos.Z,
                    _groundColor.R, _groundColor.G, _groundColor.B, baseRange, baseIntensity);
            }

            // ---- Fernsicht-Glow als Lens-Flare-Sprite (Sprite-Pool, hartes Sprite-Budget)
            if (!_drawFlaresThisFrame) return;
            if (distToCam > FlareMaxDistance) return;
            if (IsOccluded(lp, distToCam)) return;

            PointF screen = GTA.UI.Screen.WorldToScreen(pos, true);
            // An empty point is treated as not projectable, so no sprite is used for it.
            if (screen.IsEmpty) return; // hinter der Kamera

            // Shrinks with the square root of distance: 120 m gives 1, 30 m gives 2 clamped to
            // 1.6, 1500 m about 0.28.
            float sizeFactor = Clamp((float)Math.Sqrt(120f / Math.Max(distToCam, 1f)), 0.28f, 1.6f);
            // Example with size 45, distance 120 m, FOV 50 and full intensity: 45 × 1 × 1 × 1 × 1
            // = 45 px; at intensity 0 it keeps 55 %.
            float screenSize = _flareSize * sizeFactor * _fovScale * (shrinkGlow ? 0.6f : 1f) * (0.55f + 0.45f * intensityFactor);
            float fade = Clamp((distToCam - 6f) / 25f, 0f, 1f); // kein „Klumpen" direkt am Licht
            // Glow fades in from 6 m to 31 m, then follows flash strength and daytime dimming.
            float alpha = intensityFactor * _dayFactor * fade;
            // Checked before taking a sprite, so invisible flashes do not use up the frame budget.
            if (alpha <= 0.02f) return;

            var sprite = NextSprite();
            if (sprite == null) return;

            sprite.Position = screen;
            sprite.Size = new SizeF(screenSize, screenSize);
            // Alpha is clamped because intensityFactor is not bounded by the caller.
            sprite.Color = Color.FromArgb((int)(Clamp(alpha, 0f, 1f) * 255), _flareColor);
            sprite.ScaledDraw();
        }

        /// <summary>
        /// Beyond 1500 m a light always counts as visible. Closer ones raycast against map geometry
        /// at most every 120 ms and reuse the cached result in between.
        /// </summary>
        private bool IsOccluded(LightPoint lp, float dist)
        {
            if (dist > OcclusionMaxDistance) return false; // weit weg: kein Raycast mehr
            int now = Game.GameTime;
            if (now >= lp.NextOcclusionCheck)
            {
                lp.NextOcclusionCheck = now + OcclusionCheckIntervalMs;
                var ray = World.Raycast(_camPos, lp.Position, IntersectFlags.Map, null);
                // A hit within 2.5 m of the light counts as visible, so the surface the light sits
                // on does not hide it.
                lp.Occluded = ray.DidHit && ray.HitPosition.DistanceTo(lp.Position) > 2.5f;
            }
            return lp.Occluded;
        }

        /// <summary>
        /// Returns null once 96 sprites were handed out this frame, and the caller skips the glow.
        /// The pool grows lazily up to that cap and is reused in later frames from index 0.
        /// </summary>
        private CustomSprite NextSprite()
        {
            if (_spritesUsed >= MaxSpritesPerFrame) return null; // hartes Budget pro Frame
            if (_spritesUsed >= _spritePool.Count)
            {
                _spritePool.Add(new CustomSprite(_flarePath, new SizeF(32f, 32f), PointF.Empty, Color.White, 0f, true));
            }
            return _spritePool[_spritesUsed++];
        }

        private static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);

        // =================================================================
        //  Eingabe
        // =================================================================
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Acts only after setup on the first tick and while no pool menu is open.
            if (_initialized && e.KeyCode == _openKey && !_menuPool.IsAnyMenuOpen())
                _mainMenu.Visible = !_mainMenu.Visible;
        }

        /// <summary>
        /// Stops all animation when the script ends; enabled flags and the ini stay unchanged.
        /// </summary>
        private void OnAborted(object sender, EventArgs e)
        {
            foreach (var sys in _systems)
            {
                sys.Running = false;
                sys.StopPending = false;
            }
        }
    }
}

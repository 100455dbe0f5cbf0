/*
 * Holds user settings and turns them into command-line arguments. Before any argument is
 * formatted, the builders call a normalize step that clamps numbers and resets unknown strings and
 * malformed arrays to defaults, so bad deserialized values never reach the output.
 * RendererArguments covers display and rendering, ControlArguments covers key bindings and pad
 * layout, and CheatArguments covers cheats. The last two emit some or all of their options only
 * when told the current native executable is in use. Copy builds an independent instance through a
 * JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace EnchantedArmsPC {
public sealed class Preferences {
    /// <summary>
    /// Display names, index-aligned with ControlFlags and DefaultKeys: all three hold 24 entries,
    /// the first 14 being pad buttons.
    /// </summary>
    public static readonly string[] ControlNames = {"A / Confirm", "B / Back", "X", "Y / Menu", "Start", "Back", "Left shoulder",
        "Right shoulder", "Left stick press", "Right stick press", "D-pad up", "D-pad down", "D-pad left", "D-pad right",
        "Left trigger", "Right trigger", "Move up", "Move down", "Move left", "Move right", "Camera up", "Camera down",
        "Camera left", "Camera right"};
    internal static readonly string[] ControlFlags = {"a","b","x","y","start","back","left_shoulder",
        "right_shoulder","lstick_press","rstick_press","dpad_up","dpad_down","dpad_left","dpad_right",
        "left_trigger","right_trigger","lstick_up","lstick_down","lstick_left","lstick_right","rstick_up",
        "rstick_down","rstick_left","rstick_right"};
    public static readonly string[] DefaultKeys = {"Space,Semicolon", "Backspace,Quote", "L", "P",
        "Return,X", "Tab,Z", "1", "3", "F", "K", "Shift+Up", "Shift+Down", "Shift+Left", "Shift+Right", "Q,I", "E,O",
        "W", "S", "A", "D", "Up", "Down", "Left", "Right"};
    /// <summary>
    /// Cloned so that edits to Keys never change DefaultKeys.
    /// </summary>
    public string[] Keys=(string[])DefaultKeys.Clone();
    /// <summary>
    /// Entry i is the physical button, 0 to 13, that logical button i maps to; the identity order
    /// means no remapping.
    /// </summary>
    public int[] PadButtons=Enumerable.Range(0,14).ToArray();
    /// <summary>
    /// Percent values: 100 means 1.0 once divided by 100 for output.
    /// </summary>
    public int LeftDeadzone, RightDeadzone, CameraResponse=100, MouseSensitivity=100;
    public bool InvertCameraY, MouseCamera, SwapTriggers;
    static readonly HashSet<string> NamedKeys = new HashSet<string>(
        ("Backtick Minus Plus Comma Period Semicolon Slash Backslash LBracket RBracket Quote Escape Return Space Tab Backspace Delete " +
        "Insert Home End PageUp PageDown Left Right Up Down NumpadEnter NumpadPlus NumpadMinus NumpadStar NumpadSlash PrintScreen " +
        "Pause CapsLock NumLock ScrollLock LMB RMB MMB").Split(' '));
    /// <summary>
    /// A binding is empty, meaning unbound, or a comma list of alternatives such as "Q,I", each
    /// with up to three modifiers before one key, such as "Shift+Up". A trailing "+" leaves an
    /// empty key, which fails the pattern below.
    /// </summary>
    public static bool ValidBinding(string binding) {
        if(binding==null||binding.Length>100) return false;
        if(binding.Length==0) return true;
        foreach(string one in binding.Split(',')) {
            string[] parts=one.Trim().Split('+');
            if(parts.Length>4||parts.Length==0) return false;
            for(int i=0;i<parts.Length-1;i++)
                if(!new[] {"Shift","Ctrl","Control","Alt"}.Contains(parts[i])) return false;
            string key=parts[parts.Length-1];
            if(key=="F2"||key=="F6"||key=="F8") return false;
            // Besides the named keys, this accepts a single capital letter or digit, F1 to F24, or
            // Numpad0 to Numpad9.
            if(!NamedKeys.Contains(key)&&!System.Text.RegularExpressions.Regex.IsMatch(key,"^(?:[A-Z0-9]|F(?:[1-9]|1[0-9]|2[0-4])|Numpad[0-9])$")) return false;
        }
        return true;
    }
    internal void NormalizeControls() {
        // A wrong-length array cannot be matched to controls by index, so it is replaced as a
        // whole; otherwise only invalid entries are reset.
        if(Keys==null||Keys.Length!=DefaultKeys.Length) Keys=(string[])DefaultKeys.Clone();
        for(int i=0;i<Keys.Length;i++) if(!ValidBinding(Keys[i])) Keys[i]=DefaultKeys[i];
        // The map must be a permutation of 0 to 13, otherwise identity is restored.
        if(PadButtons==null||PadButtons.Length!=14||PadButtons.Any(x=>x<0||x>=14)||PadButtons.Distinct().Count()!=14)
            PadButtons=Enumerable.Range(0,14).ToArray();
        LeftDeadzone=Math.Max(0,Math.Min(40,LeftDeadzone));
        RightDeadzone=Math.Max(0,Math.Min(40,RightDeadzone));
        CameraResponse=Math.Max(25,Math.Min(200,CameraResponse));
        MouseSensitivity=Math.Max(1,Math.Min(1000,MouseSensitivity));
    }
    internal bool CustomNativeControls { get {
        NormalizeControls();
        // True when any pad-related setting differs from its default. Key bindings and mouse
        // sensitivity are not considered.
        return LeftDeadzone!=0||RightDeadzone!=0||CameraResponse!=100||InvertCameraY||SwapTriggers||MouseCamera||!PadButtons.SequenceEqual(Enumerable.Range(0,14));
    } }
    internal string[] ControlArguments(bool currentNative) {
        NormalizeControls(); var result=new List<string>();
        for(int i=0;i<Keys.Length;i++) {
            // With remapping, control i is written under its physical button's flag: if
            // PadButtons[0] is 1, Keys[0] goes out as --keybind_b.
            int physical=currentNative&&i<14?PadButtons[i]:i;
            // Index 14 becomes 15 and 15 becomes 14.
            if(currentNative&&SwapTriggers&&i>=14&&i<=15) physical=29-i; // Bindings follow the physical trigger.
            result.Add("--keybind_"+ControlFlags[physical]+"="+Keys[i]);
        }
        result.Add(MouseCamera?"--mnk_mouse":"--no-mnk_mouse");
        // 150 gives "1.5" and 100 gives "1"; the invariant culture keeps the decimal point a dot.
        result.Add("--mnk_sensitivity="+(MouseSensitivity/100.0).ToString("0.##",CultureInfo.InvariantCulture));
        if(currentNative) {
            result.Add("--ea_pad_map="+string.Join(",",PadButtons));
            result.Add("--ea_left_deadzone="+(LeftDeadzone/100.0).ToString("0.##",CultureInfo.InvariantCulture));
            result.Add("--ea_right_deadzone="+(RightDeadzone/100.0).ToString("0.##",CultureInfo.InvariantCulture));
            result.Add("--ea_camera_response="+(CameraResponse/100.0).ToString("0.##",CultureInfo.InvariantCulture));
            result.Add(InvertCameraY?"--ea_invert_camera_y":"--no-ea_invert_camera_y");
            result.Add(SwapTriggers?"--ea_swap_triggers":"--no-ea_swap_triggers");
        }
        return result.ToArray();
    }
    public void Normalize() {
        Scale=Math.Max(1,Math.Min(4,Scale)); Anisotropy=Math.Max(-1,Math.Min(5,Anisotropy));
        Sharpness=Math.Max(0,Math.Min(100,Sharpness));
        Jobs=Math.Max(1,Math.Min(8,Jobs));
        TextureDetail=Math.Max(0,Math.Min(2,TextureDetail));
        // Values other than 30 or 60 are mapped to the nearer allowed limit: 144 becomes 60, and
        // 45 becomes 30.
        if(!FrameLimits.Contains(FrameLimit)) FrameLimit=new[] {-1,90,120,144,165,180,240,360}.Contains(FrameLimit)?60:30;
        if(!new[]{"bilinear","fsr","cas"}.Contains(Upscaler)) Upscaler="bilinear";
        if(!new[]{"none","fxaa","fxaa_extreme","ssaa"}.Contains(PostAA)) PostAA="none";
        // Only the width picks the resolution: unknown widths fall back to index 1, and the height
        // is always taken from the same index, so a stored height never survives on its own.
        var sizes=new[]{1280,1920,2560,3840}; int resolutionIndex=Array.IndexOf(sizes,Width); if(resolutionIndex<0) resolutionIndex=1;
        Width=sizes[resolutionIndex]; Height=new[]{720,1080,1440,2160}[resolutionIndex];
        // Needs the normalized width. SSAA raises the scale to at least 2 for 1280 and 1920, 3 for
        // 2560 and 4 for 3840.
        if(PostAA=="ssaa") Scale=Math.Max(Scale,Math.Min(4,Width/1280+1));
        if(Iso==null) Iso=""; if(BuildLocation==null) BuildLocation=""; if(SaveLocation==null) SaveLocation="";
        if(!new[]{"auto","rov","rtv"}.Contains(RenderPath)) RenderPath="auto";
        if(!new[]{"none","fast","some","full"}.Contains(ResolveReadback)) ResolveReadback="none";
        NormalizeControls();
        NormalizeExperience();
        Schema=5;
    }
    /// <summary>
    /// The result shares no arrays with this instance.
    /// </summary>
    public Preferences Copy() { var s=new JavaScriptSerializer(); return s.Deserialize<Preferences>(s.Serialize(this)); }
    public string[] RendererArguments() {
        Normalize();
        var args=new List<string> {
            "--resolution_scale="+Scale, "--draw_resolution_scale_x="+Scale, "--draw_resolution_scale_y="+Scale,
            "--anisotropic_override="+Anisotropy,
            "--swap_post_effect="+(PostAA=="ssaa"?"fxaa":PostAA),
            "--present_effect="+Upscaler, "--window_width="+Width, "--window_height="+Height,
            "--ea_fps_limit="+FrameLimit, "--ea_texture_lod_bias="+(-TextureDetail*0.5).ToString("0.#",CultureInfo.InvariantCulture),
            "--video_mode_refresh_rate=60",
            "--render_target_path_d3d12="+(RenderPath=="auto"?"":RenderPath), "--readback_resolve="+ResolveReadback,
            (AsyncShaders?"--async_shader_compilation":"--no-async_shader_compilation"),
            "--no-vsync", (Fullscreen?"--fullscreen":"--no-fullscreen"), (Dither?"--present_dither":"--no-present_dither"),
            (KeepAspect?"--present_letterbox":"--no-present_letterbox"),
            "--no-d3d12_allow_variable_refresh_rate_and_tearing",
            (NativeMsaa?"--native_2x_msaa":"--no-native_2x_msaa"), "--d3d12_pipeline_creation_threads="+(ShaderWorkers==0?-1:ShaderWorkers),
        };
        if(Upscaler=="fsr") {
            // Sharpness 0 to 100 maps to a reduction of 2 down to 0; the default 80 gives 0.4.
            args.Add("--present_fsr_sharpness_reduction="+(2.0-Sharpness/50.0).ToString("0.##",CultureInfo.InvariantCulture));
            args.Add("--present_fsr_max_upsampling_passes=4");
        }
        // Sharpness 80 gives 0.8.
        if(Upscaler=="cas") args.Add("--present_cas_additional_sharpness="+(Sharpness/100.0).ToString("0.##",CultureInfo.InvariantCulture));
        return args.ToArray();
    }
    /// <summary>
    /// Normalize always sets this to 5.
    /// </summary>
    public int Schema=5;
    public string Iso="", BuildLocation="", SaveLocation="";
    public int Scale=1, Anisotropy=-1,Width=1920,Height=1080,Jobs=2;
    public int FrameLimit=30;
    public string Upscaler="bilinear", PostAA="none";
    public int Sharpness=80;
    public bool Fullscreen=true, KeepAspect=true, NativeMsaa=true;
    public string RenderPath="auto", ResolveReadback="none";
    public bool AsyncShaders=true;
    public string TexturePack="";
    public static readonly int[] FrameLimits = {30,60};
    public bool Dither;
    public bool FrameTimeGraph;
    public int ShaderWorkers;
    internal void NormalizeExperience() {
        // Accepts empty, or a lowercase name of 1 to 48 characters starting with a letter or
        // digit, followed by a hyphen and 16 lowercase hex digits.
        if(TexturePack==null||!System.Text.RegularExpressions.Regex.IsMatch(TexturePack,@"^(?:|[a-z0-9][a-z0-9-]{0,47}-[0-9a-f]{16})$")) TexturePack="";
        // 0 is kept and sent as -1.
        ShaderWorkers=Math.Max(0,Math.Min(16,ShaderWorkers));
    }
    public int TextureDetail;
    public bool InfiniteHealth, InfiniteEnergy, NoRandomBattles;
    /// <summary>
    /// Older native executables reject options they do not know, so cheats are passed only to the
    /// current one, each in its on or off form.
    /// </summary>
    internal string[] CheatArguments(bool currentNative) {
        if(!currentNative) return new string[0];
        return new[] {
            (InfiniteHealth?"--":"--no-")+"ea_cheat_infinite_hp",
            (InfiniteEnergy?"--":"--no-")+"ea_cheat_infinite_ep",
            (NoRandomBattles?"--":"--no-")+"ea_cheat_no_encounters",
        };
    }
}
}

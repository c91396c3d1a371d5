/*
 * Display and navigation choices for the settings screen.
 */
namespace EvviRio {
    public enum AppearanceMode { Light, Dark, System }
    public enum SettingsSection { Appearance, Chrome, Certificates, Tabs }
}

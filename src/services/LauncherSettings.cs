/*
 * Empty settings type; SettingsService loads and saves it as JSON.
 */
using PelnoTia.models;
using System.Text.Json;
using System.Net.Http;

namespace PelnoTia.services
{
    public class LauncherSettings
    {

    }
}

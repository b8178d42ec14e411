/*
 * Picks a light or dark palette from the Windows app-theme setting and an optional CS_THEME
 * variable, then fills a set of shared static colours from paired hex codes. Init must run before
 * any colour is read, because each field stays at its default, Color.Empty, until then. Calling it
 * again re-reads both sources and overwrites every field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Principal;
using System.IO.Compression;
using Microsoft.Win32;
using System.Management;

namespace DranoNia.CoreShield
{
    static class Theme
    {
        /// <summary>
        /// Public and writable, so any code can change a colour after Init has set it.
        /// </summary>
        public static Color Bg, Side, Panel, Border, Text, Muted, Accent, Accent2, Sel, Off, Ok, Warn, Err, OnAccent;
        public static Color Nav, NavText, NavMuted;
        public static Color HeroA, HeroB, Tint;
        public static void Init()
        {
            // Dark by default; a missing key or a failed read keeps dark.
            bool light = false;
            // OpenSubKey returns null for a missing key, which the null check turns into dark. A
            // value that cannot be converted to an integer throws, and the empty catch leaves dark
            // in place.
            try { using (var k = Registry.CurrentUser.OpenSubKey(
                 @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    light = k != null && Convert.ToInt32(k.GetValue("AppsUseLightTheme", 0)) == 1; } catch { }
            // CS_THEME overrides the Windows setting, but only for exactly "light" or "dark".
            string tm = Environment.GetEnvironmentVariable("CS_THEME");
            if (tm == "light" || tm == "dark") light = tm == "light";
            // FromHtml parses each "#rrggbb" string into an opaque Color.
            Func<string, Color> h = System.Drawing.ColorTranslator.FromHtml;
            Bg = h(light ? "#eef2fa" : "#070b2e");
            Side = h(light ? "#e6ecf8" : "#0b1140");
            Panel = h(light ? "#ffffff" : "#10174a");
            Border = h(light ? "#dbe2f1" : "#222b6b");
            Text = h(light ? "#0c1240" : "#eef1ff");
            Muted = h(light ? "#5b6488" : "#98a2d4");
            Accent = h(light ? "#1d5bff" : "#4c7dff");
            Accent2 = h(light ? "#6f9bff" : "#8fb2ff");
            Sel = h(light ? "#e4ebff" : "#1a2363");
            Off = h(light ? "#c3cbe0" : "#2f3a80");
            Tint = h(light ? "#e8eeff" : "#1a2468");
            Ok = h(light ? "#109c63" : "#3ccf8e");
            Warn = h(light ? "#c27a00" : "#f2b544");
            Err = h(light ? "#d93636" : "#ff6b6b");
            // These stay the same in both themes, since they are drawn on the dark navigation and
            // accent backgrounds.
            OnAccent = Color.White;
            Nav = h(light ? "#0b1063" : "#050823");     // venstremenuen
            NavText = h("#d5dcff");
            NavMuted = h("#8d97d3");
            // Unlike NavText and NavMuted, these two still change with the theme.
            HeroA = h(light ? "#0b1063" : "#0b1166");
            HeroB = h(light ? "#1d5bff" : "#2557ff");
        }
    }
}

/*
 * Loads font files embedded as manifest resources into one private collection the first time the
 * class is used. Family looks up a loaded family by name and otherwise builds a system family from
 * the fallback name.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace IxlaNix
{
    internal static class Fonts
    {
        static readonly PrivateFontCollection pfc = new PrivateFontCollection();
        static Fonts()
        {
            string[] names = new string[] { "CormorantSC-Bold.ttf", "Forum-Regular.ttf", "PT_Sans-Web-Regular.ttf", "PT_Sans-Web-Bold.ttf" };
            foreach (string n in names)
            {
                try
                {
                    // A missing resource or read error only skips that font, since the empty catch
                    // swallows it.
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(n))
                    {
                        byte[] data = new byte[s.Length];
                        s.Read(data, 0, data.Length);
                        // The font bytes are copied into unmanaged memory that stays allocated, as
                        // AddMemoryFont takes that pointer.
                        IntPtr p = Marshal.AllocCoTaskMem(data.Length);
                        Marshal.Copy(data, 0, p, data.Length);
                        pfc.AddMemoryFont(p, data.Length);
                    }
                }
                catch { }
            }
        }

        public static FontFamily Family(string name, string fallback)
        {
            foreach (FontFamily ff in pfc.Families)
                if (ff.Name == name) return ff;
            // Reached for any name not loaded, including a font whose resource failed.
            return new FontFamily(fallback);
        }
    }
}

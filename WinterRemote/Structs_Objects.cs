/*
 * Holds the data types that remote commands fill in. ChatChannel and Group parse the small text
 * formats used for chat messages and flow tokens. NamedColour turns a colour name into a display
 * colour plus a lighter tint. ImageDef parses blob areas and loads an image file over SMB in the
 * background into a bitmap and a byte stream. Bad input marks Group and ImageDef unhealthy, while
 * NamedColour lets conversion errors reach its callers.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using SkiaSharp;
using SharpCifs.Smb;

namespace WinterRemote
{
    /// <summary>
    /// Replaced at runtime by remote_setuifonts and remote_setuiheights; these values apply until
    /// then.
    /// </summary>
    internal static class UIScaleDivisors
    {
        public static int SmallFont = 70;
        public static int MediumFont = 60;
        public static int LargeFont = 30;
        public static int ButtonFont = 10;
        public static int ChatButtonHeight = 20;
        public static int DataButtonHeight = 15;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    internal abstract class ExperienceObject
    {
        public string ID { get; protected set; }
        public bool Healthy { get; protected set; }
    }

    /// <summary>
    /// Reading Text returns the shown part and clears NewData, so NewData means the text has not
    /// been read yet.
    /// </summary>
    class ChatChannel
    {
        string _text;
        string _parsedtext;
        public string Text
        {
            get
            {
                NewData = false;
                return _parsedtext;

            }
            // Unchanged text is ignored. Otherwise the text splits at its first '>':
            // "<alias=Desk>hello" shows "hello" and sets Alias to "Desk". "<alias=Desk>" alone
            // shows whole, because nothing follows the '>' and the split yields one piece.
            set
            {
                if (value != this._text)
                {
                    this._text = value;
                    List<string> splitText = Utils.DivideCommand(this._text, ">", true);
                    if (splitText.Count == 2)
                    {
                        this._parsedtext = splitText[1];
                        int i = splitText[0].IndexOf("<");
                        if (i >= 0)
                        {
                            ProcessAttributes(splitText[0].Substring(i + 1));
                        }
                    }
                    else
                    {
                        this._parsedtext = this._text;
                    }
                    NewData = true;
                }
            }
        }

        public bool NewData { get; private set; }
        public string Alias { get; private set; }
        public ChatChannel(string txt)
        {
            Alias = "";
            NewData = true;
            this.Text = txt;
        }

        /// <summary>
        /// Reads comma-separated key=value pairs and uses only alias, in any case. An Alias set
        /// earlier stays when a later message has none.
        /// </summary>
        private void ProcessAttributes(string attrib)
        {
            foreach (string s in Utils.DivideCommand(attrib, ",", false))
            {
                List<string> attr = Utils.DivideCommand(s, "=", false);
                if (attr.Count == 2)
                {
                    if (attr[0].ToLower() == "alias")
                    {
                        Alias = attr[1];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Parses one colour-time#size token: "Red-00:10:00#4" gives Size 4, Colour Red, Time ten
    /// minutes and ID "Red-00:10:00". The token "empty" gives a healthy empty group.
    /// </summary>
    class Group : ExperienceObject
    {
        public readonly int Size;
        public readonly NamedColour Colour;
        public readonly TimeSpan Time;
        public readonly string TimeString;

        public Group(string flowToken)
        {
            if (flowToken == "empty")
            {
                this.ID = "Empty";
                this.Size = 0;
                this.Healthy = true;
                this.Colour = new NamedColour("DarkGray");
                return;
            }

            // Bad data keeps this colour, so views that colour a group can show it.
            this.Colour = new NamedColour("DarkGray");
            List<string> s = Utils.DivideCommand(flowToken, "#", false);
            if (s.Count == 2 && int.TryParse(s[1], out Size))
            {
                int i = s[0].IndexOf("-");
                // The '-' must come after at least two characters, so a one-character colour
                // counts as bad data.
                if (i > 1)
                {
                    try
                    {
                        Colour = new NamedColour(s[0].Substring(0, i));
                    }
                    catch (InvalidOperationException)
                    {
                        this.ID = "Bad Data";
                        this.Healthy = false;
                        return;
                    }
                    // A time that doesn't parse marks the group unhealthy but keeps its ID and
                    // TimeString.
                    Healthy = TimeSpan.TryParse(s[0].Substring(i + 1), out Time);
                    TimeString = s[0].Substring(i + 1);
                    this.ID = s[0];
                }
                else
                {
                    this.ID = "Bad Data";
                    this.Healthy = false;
                }
            }
            else
            {
                this.ID = "Bad Data";
                this.Healthy = false;
            }
        }
        /// <summary>
        /// Gives "00:10:00 (4)" for the example token, or the ID for empty and bad groups.
        /// </summary>
        public string BlobString
        {
            get
            {
                if (ID == "Empty" || ID == "Bad Data")
                {
                    return ID;
                }
                return TimeString + " (" + Size.ToString() + ")";
            }
        }
    }

    class NamedColour
    {
        public readonly string Name;
        public Color Colour;
        public Color LightColour;

        /// <summary>
        /// Callers catch InvalidOperationException for names the converter rejects. The tint maps
        /// each component c from 0 to 1 to (int)(c*128)+127, halfway to white, so red becomes
        /// 255,127,127.
        /// </summary>
        public NamedColour(string name)
        {
            ColorTypeConverter c = new ColorTypeConverter();
            this.Name = name;
            Colour = (Color)c.ConvertFromInvariantString(name);
            int newR = (int)(Colour.R * 128) + 127;
            int newG = (int)(Colour.G * 128) + 127;
            int newB = (int)(Colour.B * 128) + 127;
            LightColour = Color.FromRgb(newR, newG, newB);
        }
    }

    /// <summary>
    /// Any blob that isn't four integers makes the definition unhealthy, and no load starts. The
    /// load isn't awaited, so the constructor returns and echoes before it finishes.
    /// </summary>
    class ImageDef
    {
        Stream fStream;
        readonly MemoryStream mStream;
        public readonly string Name, Path;
        public readonly List<ImageBlob> Blobs;

        public MemoryStream MemStream;

        public ImageDef(string name, string path, List<string> blobs)
        {
            this.Loaded = false;
            Name = name;
            Path = path;
            this.Healthy = true;

            Blobs = new List<ImageBlob>();
            mStream = new MemoryStream();

            foreach (string s in blobs)
            {
                List<string> p = Utils.DivideCommand(s, ",", false);
                if (p.Count == 4 && int.TryParse(p[0], out int i) && int.TryParse(p[1], out int j) && int.TryParse(p[2], out int k) && int.TryParse(p[3], out int l))
                {
                    Blobs.Add(new ImageBlob(i, j, k, l));
                }
                else
                {
                    this.Healthy = false;
                }
            }

            if (this.Healthy)
            {
                this.StreamImage(Path);
            }

            UDP.SendUdp("@wm_echo: constructor complete", UDP.wmEP.Address, UDP.wmEP.Port);
        }

        /// <summary>
        /// A file that can't be read is only reported. A missing file, a directory or any
        /// exception, including an undecodable image, clears Healthy. Loaded turns true only once
        /// both IdBitmap and MemStream are set.
        /// </summary>
        async private Task StreamImage (string path)
        {
            UDP.SendUdp("@wm_echo: starting load: " + path, UDP.wmEP.Address, UDP.wmEP.Port);
            try
            {
                SmbFile imFile = new SmbFile(path);
                if (!imFile.CanRead())
                {
                    UDP.SendUdp("@wm_echo: can't read file", UDP.wmEP.Address, UDP.wmEP.Port);
                }
                UDP.SendUdp("@wm_echo: smb object " + imFile.Length().ToString(), UDP.wmEP.Address, UDP.wmEP.Port);
                if (!imFile.Exists() || imFile.IsDirectory())
                {
                    UDP.SendUdp("@wm_echo: file not found", UDP.wmEP.Address, UDP.wmEP.Port);
                    Healthy = false;
                    return;
                }

                UDP.SendUdp("@wm_echo: file found", UDP.wmEP.Address, UDP.wmEP.Port);
                fStream = await imFile.GetInputStreamAsync();
                UDP.SendUdp("@wm_echo: file streamed", UDP.wmEP.Address, UDP.wmEP.Port);
                await fStream.CopyToAsync(mStream);
                // Rewinds after the copy so decoding starts at the first byte.
                mStream.Seek(0, SeekOrigin.Begin);
                IdBitmap = SKBitmap.Decode(mStream) ?? throw new InvalidDataException();
                // Never drawn on, so a copy of it reads its pixels in place rather than through
                // a copy that stays until the garbage collector runs.
                IdBitmap.SetImmutable();
                // A separate stream over the same bytes, starting at 0, so readers don't share
                // mStream's position.
                MemStream = new MemoryStream(mStream.ToArray());
                Loaded = true;
                UDP.SendUdp("@wm_echo: image load complete", UDP.wmEP.Address, UDP.wmEP.Port);
            }
            catch
            {
                Healthy = false;
                UDP.SendUdp("@wm_echo: error decoding image", UDP.wmEP.Address, UDP.wmEP.Port);
            }
            fStream?.Dispose();
        }
        public bool Loaded { get; private set; }
        public bool Healthy { get; private set; }
        public SKBitmap IdBitmap { get; private set; }
    }
}

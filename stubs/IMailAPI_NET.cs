// Stand-in for IMailAPI_NET, the mail server's API, which cannot be had here. Own code written
// from its callers: a user's mail lives in files under IMailSystem.TopDir (the IMAIL_TOPDIR
// environment variable), <TopDir>/<domain>/users/<name>. Each mailbox is a <name>.mbx file (a
// folder of mailboxes is a directory; INBOX is main.mbx) holding its messages one char a byte:
//   UIDNEXT <n>
//   MSG <uid> <flags: R read, A answered, F flagged, D draft, X deleted, or -> <length>
//   <length bytes of message>
// Every change rewrites the index <name>.xml beside it, in the layout the folder code reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace IMailAPI_NET
{
    /// <summary>
    /// Keeps each user's mail in plain files. Mailbox, MbxMessage, MbxUtility and MbxSearch read a
    /// mailbox by building an MbxFile, which loads the whole .mbx file into a list of entries. Any
    /// call that adds, removes or reflags messages saves that list back whole, and rewrites the
    /// index with it. New UIDs are taken from the stored UIDNEXT counter, which is saved with the
    /// file, so a deleted message's UID is not handed out again for that file. Between calls only
    /// paths are kept, with two exceptions: an MbxMessage holds the entry it read on LoadData, and
    /// a MailboxCollection holds its scanned list until Reload.
    /// </summary>
    public class IMailSystem
    {
        public static string TopDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("IMAIL_TOPDIR");
                if (dir == null || dir.Length == 0)
                    throw new InvalidOperationException("IMAIL_TOPDIR is not set");
                return dir;
            }
        }

        internal static string UserDirectory(string name, string domain)
        {
            return Path.Combine(Path.Combine(Path.Combine(TopDir, domain), "users"), name);
        }

        internal static string Native(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }

    /// <summary>A mail user as the server knows it.</summary>
    [Serializable]
    public class UserData
    {
        public UserData(string name, string domain)
        {
            Name = name;
            Domain = domain;
            TopDirectory = IMailSystem.UserDirectory(name, domain);
        }

        public string Name { get; private set; }
        public string Domain { get; private set; }
        public string TopDirectory { get; private set; }
        public string FullName { get; set; } = string.Empty;
        public string MailAddress { get; set; } = string.Empty;
        public string Server { get; set; } = string.Empty;
        public int EnableAltWGSID { get; set; }
        public string AltWGSID { get; set; } = string.Empty;
    }

    internal class MbxEntry
    {
        public uint Uid;
        public string Flags;
        public string Text;

        public bool Has(char flag) { return Flags.IndexOf(flag) >= 0; }

        public void Set(char flag, bool on)
        {
            string f = Flags.Replace("-", "").Replace(flag.ToString(), "");
            if (on) f += flag;
            Flags = f.Length == 0 ? "-" : f;
        }
    }

    /// <summary>The contents of one .mbx file, read and written whole.</summary>
    internal class MbxFile
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        public uint UidNext = 1;
        public List<MbxEntry> Messages = new List<MbxEntry>();
        private readonly string _path;

        public MbxFile(string path)
        {
            _path = IMailSystem.Native(path);
            if (!File.Exists(_path)) return;
            string data = File.ReadAllText(_path, Latin1);
            int pos = 0;
            while (pos < data.Length)
            {
                int eol = data.IndexOf('\n', pos);
                string[] head = data.Substring(pos, eol - pos).Split(' ');
                pos = eol + 1;
                if (head[0] == "UIDNEXT")
                {
                    UidNext = uint.Parse(head[1]);
                    continue;
                }
                int length = int.Parse(head[3]);
                Messages.Add(new MbxEntry { Uid = uint.Parse(head[1]), Flags = head[2], Text = data.Substring(pos, length) });
                pos += length + 1;
            }
        }

        public static bool Exists(string path) { return File.Exists(IMailSystem.Native(path)); }

        public MbxEntry Find(uint uid) { return Messages.Find(m => m.Uid == uid); }

        public uint Add(string text, string flags)
        {
            MbxEntry entry = new MbxEntry { Uid = UidNext++, Flags = flags, Text = text };
            Messages.Add(entry);
            return entry.Uid;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("UIDNEXT ").Append(UidNext).Append('\n');
            foreach (MbxEntry m in Messages)
            {
                sb.AppendFormat("MSG {0} {1} {2}\n", m.Uid, m.Flags, m.Text.Length).Append(m.Text).Append('\n');
            }
            File.WriteAllText(_path, sb.ToString(), Latin1);
            WriteIndex(Messages, UidNext, Path.ChangeExtension(_path, ".xml"));
        }

        /// <summary>Writes message rows in the index layout (MsgList rows, one MsgIndex row).</summary>
        public static void WriteIndex(List<MbxEntry> messages, uint uidNext, string file)
        {
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, CheckCharacters = false };
            using (XmlWriter w = XmlWriter.Create(IMailSystem.Native(file), settings))
            {
                w.WriteStartElement("NewDataSet");
                foreach (MbxEntry m in messages)
                {
                    w.WriteStartElement("MsgList");
                    w.WriteElementString("SeqNo", m.Uid.ToString());
                    w.WriteElementString("Flags", FlagWords(m));
                    w.WriteElementString("Attachments", HasAttachment(m.Text) ? "attachment" : "");
                    w.WriteElementString("To", Clean(Header(m.Text, "To")));
                    w.WriteElementString("From", Clean(Header(m.Text, "From")));
                    w.WriteElementString("Subject", Clean(Header(m.Text, "Subject")));
                    w.WriteElementString("Date", XmlConvert.ToString(Date(m.Text), XmlDateTimeSerializationMode.Unspecified));
                    w.WriteElementString("Size", m.Text.Length.ToString());
                    w.WriteEndElement();
                }
                w.WriteStartElement("MsgIndex");
                w.WriteElementString("UidNext", uidNext.ToString());
                w.WriteEndElement();
                w.WriteEndElement();
            }
        }

        private static string FlagWords(MbxEntry m)
        {
            List<string> words = new List<string>();
            if (!m.Has('R')) words.Add("unread");
            if (m.Has('A')) words.Add("answered");
            if (m.Has('X')) words.Add("deleted");
            if (m.Has('D')) words.Add("draft");
            if (m.Has('F')) words.Add("flagged");
            return string.Join(" ", words.ToArray());
        }

        private static string Clean(string s)
        {
            return Regex.Replace(s, @"[\x00-\x08\x0B\x0C\x0E-\x1F]", "");
        }

        private static DateTime Date(string text)
        {
            string date = Header(text, "Date");
            if (date.Length == 0) return DateTime.Now;
            Hunny.Mime.DateTime hdt = new Hunny.Mime.DateTime(new Hunny.Base.ByteString(date));
            hdt.Parse();
            return new DateTime(hdt.Year, hdt.Month, hdt.Day, hdt.Hour, hdt.Minute, hdt.Second, DateTimeKind.Utc)
                .AddMinutes(-hdt.Zone).ToLocalTime();
        }

        internal static bool HasAttachment(string text)
        {
            return Regex.IsMatch(text, @"^Content-Disposition:\s*attachment", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        // The blank line between a message's header and its body.
        private static readonly Regex BlankLine = new Regex(@"\r?\n\r?\n");

        internal static string Body(string text)
        {
            Match end = BlankLine.Match(text);
            return end.Success ? text.Substring(end.Index + end.Length) : string.Empty;
        }

        /// <summary>The unfolded value of the first header field of that name, or "".</summary>
        internal static string Header(string text, string name)
        {
            Match end = BlankLine.Match(text);
            string unfolded = Regex.Replace(end.Success ? text.Substring(0, end.Index) : text, @"\r?\n[ \t]", " ");
            Match m = Regex.Match(unfolded, "^" + Regex.Escape(name) + @"[ \t]*:(.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : string.Empty;
        }
    }

    /// <summary>One message of a mailbox, loaded on LoadData.</summary>
    public class MbxMessage
    {
        private readonly string _path;
        private MbxEntry _entry;

        internal MbxMessage(string path, uint uid)
        {
            _path = path;
            UIDL = uid;
        }

        public bool LoadData()
        {
            _entry = new MbxFile(_path).Find(UIDL);
            return _entry != null;
        }

        public string strMessage { get { return _entry.Text; } }
        public uint UIDL { get; private set; }
        public long Size { get { return _entry.Text.Length; } }
        public bool FlagAnswered { get { return _entry.Has('A'); } }
        public bool FlagDeleted { get { return _entry.Has('X'); } }
        public bool FlagDraft { get { return _entry.Has('D'); } }
        public bool FlagFlagged { get { return _entry.Has('F'); } }
        public bool FlagRead { get { return _entry.Has('R'); } }
    }

    /// <summary>A mailbox file, or a directory of mailboxes.</summary>
    public class Mailbox
    {
        private string _top;

        public Mailbox() { }

        public Mailbox(string fullPath)
        {
            FullPath = fullPath;
        }

        internal Mailbox(string top, string relativePath, bool isDirectory)
        {
            _top = top;
            RelativePath = relativePath;
            IsDirectory = isDirectory;
            FullPath = Path.Combine(top, IMailSystem.Native(relativePath));
        }

        public string FullPath { get; set; }
        public string RelativePath { get; private set; }
        public bool IsDirectory { get; private set; }

        private MbxFile Open() { return new MbxFile(FullPath); }

        public uint MessageCount { get { return IsDirectory ? 0 : (uint)Open().Messages.Count; } }

        public uint UnreadCount
        {
            get { return IsDirectory ? 0 : (uint)Open().Messages.FindAll(m => !m.Has('R')).Count; }
        }

        public uint Size
        {
            get
            {
                uint size = 0;
                if (!IsDirectory)
                    foreach (MbxEntry m in Open().Messages) size += (uint)m.Text.Length;
                return size;
            }
        }

        public MbxMessage GetMessage(uint uid, bool load)
        {
            return new MbxMessage(FullPath, uid);
        }

        public uint AddMessage(string message)
        {
            MbxFile mbx = Open();
            uint uid = mbx.Add(message, "-");
            mbx.Save();
            return uid;
        }

        public void DeleteMessages(string uids, bool expunge)
        {
            MbxFile mbx = Open();
            List<string> ids = new List<string>(uids.Split('|'));
            mbx.Messages.RemoveAll(m => ids.Contains(m.Uid.ToString()));
            mbx.Save();
        }

        public void DeleteAllMessages()
        {
            MbxFile mbx = Open();
            mbx.Messages.Clear();
            mbx.Save();
        }

        private void SetFlag(uint uid, char flag, bool on)
        {
            MbxFile mbx = Open();
            MbxEntry entry = mbx.Find(uid);
            if (entry == null) return;
            entry.Set(flag, on);
            mbx.Save();
        }

        public void SetMessageRead(uint uid, bool on) { SetFlag(uid, 'R', on); }
        public void SetMessageAnswered(uint uid, bool on) { SetFlag(uid, 'A', on); }
        public void SetMessageFlagged(uint uid, bool on) { SetFlag(uid, 'F', on); }
        public void SetMessageDraft(uint uid, bool on) { SetFlag(uid, 'D', on); }

        /// <summary>Renames within the user's folder; the new name has no .mbx ending.</summary>
        public bool Rename(string newRelativeName)
        {
            if (_top == null) return false;
            string target = Path.Combine(_top, IMailSystem.Native(newRelativeName));
            if (IsDirectory)
            {
                if (Directory.Exists(target) || File.Exists(target + ".mbx")) return false;
                Directory.Move(FullPath, target);
                return true;
            }
            if (File.Exists(target + ".mbx") || Directory.Exists(target)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Move(FullPath, target + ".mbx");
            string index = Path.ChangeExtension(FullPath, ".xml");
            if (File.Exists(index)) File.Move(index, target + ".xml");
            return true;
        }
    }

    /// <summary>All mailboxes and directories of one user, main.mbx (INBOX) first.</summary>
    public class MailboxCollection
    {
        private readonly string _top;
        private List<Mailbox> _boxes = new List<Mailbox>();

        public MailboxCollection(string name, string domain)
        {
            _top = IMailSystem.UserDirectory(name, domain);
            Directory.CreateDirectory(_top);
            if (!File.Exists(Path.Combine(_top, "main.mbx")))
                new MbxFile(Path.Combine(_top, "main.mbx")).Save();
            Reload();
        }

        public int Count { get { return _boxes.Count; } }

        public Mailbox this[int index] { get { return _boxes[index]; } }

        public void Reload()
        {
            List<Mailbox> boxes = new List<Mailbox>();
            Scan(_top, string.Empty, boxes);
            boxes.Sort((a, b) =>
            {
                bool am = string.Compare(a.RelativePath, "main.mbx", true) == 0;
                bool bm = string.Compare(b.RelativePath, "main.mbx", true) == 0;
                if (am != bm) return am ? -1 : 1;
                return string.Compare(a.RelativePath, b.RelativePath, StringComparison.OrdinalIgnoreCase);
            });
            _boxes = boxes;
        }

        private void Scan(string dir, string prefix, List<Mailbox> boxes)
        {
            foreach (string sub in Directory.GetDirectories(dir))
            {
                string rel = prefix + Path.GetFileName(sub);
                boxes.Add(new Mailbox(_top, rel, true));
                Scan(sub, rel + "\\", boxes);
            }
            foreach (string file in Directory.GetFiles(dir, "*.mbx"))
            {
                boxes.Add(new Mailbox(_top, prefix + Path.GetFileName(file), false));
            }
        }

        public long TotalSize()
        {
            long total = 0;
            foreach (Mailbox box in _boxes) total += box.Size;
            return total;
        }

        /// <summary>Creates the mailbox relativeName.mbx (and its parent directories).</summary>
        public bool AddNew(string relativeName)
        {
            string path = Path.Combine(_top, IMailSystem.Native(relativeName)) + ".mbx";
            if (File.Exists(path)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new MbxFile(path).Save();
            return true;
        }

        public bool DeleteAt(string relativePath)
        {
            string path = Path.Combine(_top, IMailSystem.Native(relativePath));
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                return true;
            }
            if (!File.Exists(path)) return false;
            File.Delete(path);
            File.Delete(Path.ChangeExtension(path, ".xml"));
            return true;
        }
    }

    public class MbxUtility
    {
        /// <summary>Copies (or moves) the messages "3|5" from one mailbox file to another.</summary>
        public static void MoveMessages(string uids, string sourcePath, string targetPath, bool keepFlags, bool move)
        {
            if (!MbxFile.Exists(targetPath))
                throw new FileNotFoundException("No such mailbox", targetPath);
            MbxFile source = new MbxFile(sourcePath);
            // The same folder (paths are case-blind, as on Windows) is one file: load it once.
            bool same = string.Equals(Path.GetFullPath(IMailSystem.Native(sourcePath)), Path.GetFullPath(IMailSystem.Native(targetPath)), StringComparison.OrdinalIgnoreCase);
            MbxFile target = same ? source : new MbxFile(targetPath);
            List<string> ids = new List<string>(uids.Split('|'));
            List<MbxEntry> picked = source.Messages.FindAll(m => ids.Contains(m.Uid.ToString()));
            foreach (MbxEntry m in picked)
            {
                target.Add(m.Text, keepFlags ? m.Flags : "-");
            }
            target.Save();
            if (move)
            {
                source.Messages.RemoveAll(m => picked.Contains(m));
                source.Save();
            }
        }
    }

    /// <summary>Runs IMAP SEARCH criteria over a mailbox file.</summary>
    public class MbxSearch
    {
        /// <summary>
        /// Writes the matching messages in the index layout to outFile and returns how many
        /// matched, or -1 when the criteria cannot be read. Criteria: ALL, FROM, TO, CC, SUBJECT,
        /// BODY, TEXT with an atom or a quoted string, all of them ANDed, case ignored.
        /// </summary>
        public int SearchMbx(string mbxPath, string criteria, string outFile, int start, int max)
        {
            List<string> tokens = new List<string>();
            foreach (Match t in Regex.Matches(criteria ?? "", "\"((?:[^\"\\\\]|\\\\.)*)\"|(\\S+)"))
            {
                tokens.Add(t.Groups[1].Success ? Regex.Replace(t.Groups[1].Value, "\\\\(.)", "$1") : t.Groups[2].Value);
            }
            List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < tokens.Count; i++)
            {
                string key = tokens[i].ToUpperInvariant();
                if (key == "ALL") continue;
                if (Array.IndexOf(new[] { "FROM", "TO", "CC", "SUBJECT", "BODY", "TEXT" }, key) < 0 || i + 1 >= tokens.Count)
                    return -1;
                keys.Add(new KeyValuePair<string, string>(key, tokens[++i]));
            }

            MbxFile mbx = new MbxFile(mbxPath);
            List<MbxEntry> hits = mbx.Messages.FindAll(m => keys.TrueForAll(k => Matches(m.Text, k.Key, k.Value)));
            MbxFile.WriteIndex(hits, mbx.UidNext, outFile);
            return hits.Count;
        }

        private static bool Matches(string text, string key, string value)
        {
            string where;
            switch (key)
            {
                case "BODY": where = MbxFile.Body(text); break;
                case "TEXT": where = text; break;
                default: where = Decode(MbxFile.Header(text, key)); break;
            }
            return where.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Header text with its RFC 2047 encoded words decoded, as a server searches it.</summary>
        private static string Decode(string header)
        {
            return Regex.Replace(Regex.Replace(header, @"(\?=)\s+(=\?)", "$1$2"), @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
            {
                try
                {
                    byte[] bytes = m.Groups[2].Value.ToUpperInvariant() == "B"
                        ? Convert.FromBase64String(m.Groups[3].Value)
                        : MbxFile.Latin1.GetBytes(Regex.Replace(m.Groups[3].Value.Replace('_', ' '), "=([0-9A-Fa-f]{2})",
                            h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString()));
                    return Encoding.GetEncoding(m.Groups[1].Value).GetString(bytes);
                }
                catch (Exception)
                {
                    return m.Value;
                }
            });
        }
    }
}

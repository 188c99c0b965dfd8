// Stand-in for the host application's DortaVo.Shared, DortaVo.Shared.TrafficUtils and
// DortaVo.TrafficShared libraries: the lock, the synchronized list, the payload pattern
// types, the data folders and the main window that the traffic middleware uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DortaVo.Shared
{
    /// <summary>
    /// A lock that one thread may enter again in any order, reading or writing.
    /// </summary>
    public sealed class RWLock
    {
        public static readonly RWLock Instance = new RWLock();

        internal void Enter() { Monitor.Enter(this); }

        internal void Exit() { Monitor.Exit(this); }
    }

    public interface IRWLockable
    {
        RWLock SyncRoot { get; }
    }

    public class ReaderLock : IDisposable
    {
        private RWLock m_lock;

        public ReaderLock(RWLock rwLock)
        {
            m_lock = rwLock;
            m_lock.Enter();
        }

        public ReaderLock(IRWLockable lockable) : this(lockable.SyncRoot) { }

        public void Dispose()
        {
            if (m_lock != null)
                m_lock.Exit();
            m_lock = null;
        }
    }

    public class WriterLock : ReaderLock
    {
        public WriterLock(RWLock rwLock) : base(rwLock) { }

        public WriterLock(IRWLockable lockable) : base(lockable) { }
    }

    public class SyncList<T> : IEnumerable<T>, IRWLockable
    {
        public delegate void CollectionChangedHandler(object sender, EventArgs arg);

        public event CollectionChangedHandler CollectionChangedEvent;

        private readonly List<T> m_items = new List<T>();
        private readonly RWLock m_lock = new RWLock();

        public RWLock SyncRoot { get { return m_lock; } }

        public int Count { get { using (new ReaderLock(m_lock)) return m_items.Count; } }

        public T this[int index] { get { using (new ReaderLock(m_lock)) return m_items[index]; } }

        public void Add(T item)
        {
            using (new WriterLock(m_lock))
                m_items.Add(item);
            OnChanged();
        }

        public void Clear()
        {
            using (new WriterLock(m_lock))
                m_items.Clear();
            OnChanged();
        }

        public IEnumerator<T> GetEnumerator()
        {
            using (new ReaderLock(m_lock))
                return new List<T>(m_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private void OnChanged()
        {
            if (CollectionChangedEvent != null)
                CollectionChangedEvent(this, EventArgs.Empty);
        }
    }

    public static class Utils
    {
        /// <summary>
        /// The bytes of a payload pattern: an even count of hex digits (spaces and a "0x" prefix
        /// allowed) gives their bytes, any other text its ASCII bytes.
        /// </summary>
        public static byte[] ConvertStrToBytes(string text)
        {
            string hex = text.Replace(" ", string.Empty);
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(2);
            bool isHex = hex.Length > 0 && hex.Length % 2 == 0;
            foreach (char c in hex)
                isHex &= Uri.IsHexDigit(c);
            if (!isHex)
                return Encoding.ASCII.GetBytes(text);

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }
    }

    public sealed class AppInfoHelper
    {
        public static readonly AppInfoHelper Instance = new AppInfoHelper();

        /// <summary>The host's active main window, or null when it shows none.</summary>
        public IWin32Window MainWin { get { return Form.ActiveForm; } }
    }

    /// <summary>
    /// The installation's data folder: the setting DORTAVO_DATA_PATH, else the application's folder.
    /// </summary>
    public sealed class ResourceAccess
    {
        public static readonly ResourceAccess Instance = new ResourceAccess();

        public string DataPath(bool create)
        {
            string path = Environment.GetEnvironmentVariable("DORTAVO_DATA_PATH");
            if (string.IsNullOrEmpty(path))
                path = AppDomain.CurrentDomain.BaseDirectory;
            if (create)
                Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// The user's template folder: the setting DORTAVO_USER_TEMPLATE_PATH, else DortaVo/UserTemplates
    /// in the user's local application data.
    /// </summary>
    public sealed class AppConfig
    {
        public static readonly AppConfig Instance = new AppConfig();

        public string UserTemplatePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("DORTAVO_USER_TEMPLATE_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DortaVo", "UserTemplates");
                return path;
            }
        }
    }
}

namespace DortaVo.Shared.Wrappers { }

namespace DortaVo.Shared.TrafficUtils
{
    public class ProtocolTemplateFileNotFound : System.IO.FileNotFoundException
    {
        public ProtocolTemplateFileNotFound(string path)
            : base("Protocol template file not found: " + path, path) { }
    }
}

namespace DortaVo.TrafficShared
{
    public static class DataPattern
    {
        public enum ePayloadTypes
        {
            UserDefined,
            DecrementingBytes,
            DecrementingWords,
            IncrementingBytes,
            IncrementingWords,
            Random
        }
    }
}

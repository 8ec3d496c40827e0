// Stand-in for Microsoft's UCMA 4.0 SDK (see README.md): a WMA file source and a player. The
// player plays a source for the length that the file's ASF header gives; no sound is carried.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Rtc.Collaboration.AudioVideo
{
    public enum MediaSourceOpenMode
    {
        Unbuffered
    }

    public enum PlayerMode
    {
        Automatic
    }

    public enum PlayerStateTransitionReason
    {
        PlayCompleted
    }

    public class PlayerStateChangedEventArgs : EventArgs
    {
        internal PlayerStateChangedEventArgs(PlayerStateTransitionReason transitionReason)
        {
            TransitionReason = transitionReason;
        }

        public PlayerStateTransitionReason TransitionReason { get; private set; }
    }

    public class WmaFileSource
    {
        private static readonly Guid HeaderObject = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
        private static readonly Guid FilePropertiesObject = new Guid("8CABDCA1-A947-11CF-8EE4-00C00C205365");

        private readonly string _fileName;

        public WmaFileSource(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// Known once the source is prepared.
        /// </summary>
        internal TimeSpan? Duration { get; private set; }

        public IAsyncResult BeginPrepareSource(MediaSourceOpenMode mode, AsyncCallback callback, object state)
        {
            return AsyncPair.Begin(Task.Run(Prepare), callback, state);
        }

        public void EndPrepareSource(IAsyncResult result)
        {
            AsyncPair.End(result);
        }

        /// <summary>
        /// The file is read and closed while preparing, so closing drops what was read: the source
        /// must be prepared again before it plays.
        /// </summary>
        public void Close()
        {
            Duration = null;
        }

        /// <summary>
        /// Reads the play duration, less the preroll, from the file properties object of the ASF
        /// header.
        /// </summary>
        private void Prepare()
        {
            using (var reader = new BinaryReader(File.OpenRead(_fileName)))
            {
                if (new Guid(reader.ReadBytes(16)) != HeaderObject)
                {
                    throw new InvalidDataException(string.Format("'{0}' is not an ASF file.", _fileName));
                }
                reader.ReadUInt64();
                uint objectCount = reader.ReadUInt32();
                reader.ReadUInt16();
                for (uint i = 0; i < objectCount; i++)
                {
                    Guid objectId = new Guid(reader.ReadBytes(16));
                    ulong objectSize = reader.ReadUInt64();
                    if (objectId == FilePropertiesObject)
                    {
                        // File ID, file size, creation date and data packets count come first.
                        reader.ReadBytes(40);
                        ulong playDuration = reader.ReadUInt64();
                        reader.ReadUInt64();
                        ulong preroll = reader.ReadUInt64();
                        Duration = TimeSpan.FromTicks((long)playDuration) - TimeSpan.FromMilliseconds(preroll);
                        return;
                    }
                    reader.BaseStream.Seek((long)objectSize - 24, SeekOrigin.Current);
                }
            }
            throw new InvalidDataException(string.Format("'{0}' has no ASF file properties.", _fileName));
        }
    }

    public class Player
    {
        private WmaFileSource _source;

        public event EventHandler<PlayerStateChangedEventArgs> StateChanged;

        /// <summary>
        /// No sound is carried, so the flows are not kept.
        /// </summary>
        public void AttachFlow(AudioVideoFlow flow)
        {
        }

        public void SetMode(PlayerMode mode)
        {
        }

        public void SetSource(WmaFileSource source)
        {
            if (source.Duration == null)
            {
                throw new InvalidOperationException("The source has not been prepared.");
            }
            _source = source;
        }

        /// <summary>
        /// Plays the source for its duration, then reports that playing has
        /// completed.
        /// </summary>
        public void Start()
        {
            if (_source == null)
            {
                throw new InvalidOperationException("The player has no source.");
            }
            Task.Delay(_source.Duration.Value).ContinueWith(
                played => StateChanged?.Invoke(this, new PlayerStateChangedEventArgs(PlayerStateTransitionReason.PlayCompleted)));
        }
    }
}

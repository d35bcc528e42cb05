/*
 * Builds a fixed, in-memory description of a disk layout and hands it to a WPF TreeView for
 * display. DiskFormat owns a list of TrackDescriptor objects, binds that list as the tree's
 * ItemsSource and then fills it through init. Each track holds BlockDescriptor items, and each
 * block holds DataDescriptor items, so the Items collections form a three-level hierarchy. Every
 * level has a Content string that sums up its own fields, which the view can use as node text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace Aufit
{
    public class DiskFormat
    {
        private List<TrackDescriptor> tracks;

        /// <summary>
        /// The list is given to ItemsSource before init fills it, so the tree and this class share
        /// one list instance; the tree passed in must not be null.
        /// </summary>
        public DiskFormat(TreeView trv)
        {
            tracks = new List<TrackDescriptor>();

            trv.ItemsSource = tracks;

            init();
        }

        /// <summary>
        /// Adds two tracks, head 0 and head 1 of track 0, to the shared list and returns that same
        /// list rather than a copy; each further call appends two more tracks instead of replacing
        /// them.
        /// </summary>
        public List<TrackDescriptor> init()
        {
            var track = new TrackDescriptor
            {
                Track = 0,
                Head = 0,
                BlockName = "STD_MFM_9x512",
            };

            var track1 = new TrackDescriptor
            {
                Track = 0,
                Head = 1,
                BlockName = "STD_MFM_9x512",
            };

            var block_id = new BlockDescriptor
            {
                DataName = "ID_DATA",
                Sector = 1,
                Length = 512
            };

            var block_data = new BlockDescriptor
            {
                DataName = "ID_DATA",
                Sector = 2,
                Length = 512
            };

            var block_data_a = new BlockDescriptor
            {
                DataName = "ID_DATA",
                Sector = 3,
                Length = 512
            };

            var syncData = new DataDescriptor
            {
                Name = "SYNC",
                Type = DataType.MFM,
                Count = 6,
                Value =
                {
                    0x44,       //   D
                    0x89,       // A1
                    0x44,       //   D
                    0x89,       // A1
                    0x44,       //   D
                    0x89        // A1
                }
            };

            var idData = new DataDescriptor
            {
                Name = "ID",
                Type = DataType.DEC,
                Count = 7,
                Value =
                {
                    0xFE,       //FE
                    0x00,       //00 C
                    0x00,       //00 H
                    0x01,       //01 R
                    0x02,       //02 N
                    0xCA,       //CA
                    0x6F        //6F
                }
            };

            var data_igap = new DataDescriptor
            {
                Name = "IGAP",
                Type = DataType.DEC,
                Count = 34
            };

            var syncDataData = new DataDescriptor
            {
                Name = "SYNC",
                Type = DataType.MFM,
                Count = 6,
                Value =
                {
                    0x44,       //   D
                    0x89,       // A1
                    0x44,       //   D
                    0x89,       // A1
                    0x44,       //   D
                    0x89        // A1
                }
            };

            var Data = new DataDescriptor
            {
                Name = "DATA",
                Type = DataType.DEC,
                Count = 515
            };

            // Only block_data gets field descriptors; block_id and block_data_a stay empty, so
            // their tree nodes have no children.
            block_data.Items.Add(syncData);
            block_data.Items.Add(idData);
            block_data.Items.Add(data_igap);
            block_data.Items.Add(syncDataData);
            block_data.Items.Add(Data);

            // The same block_id and block_data instances go into both tracks, so a change to
            // either one shows under both heads.
            track.Items.Add(block_id);
            track.Items.Add(block_data);
            track1.Items.Add(block_id);
            track1.Items.Add(block_data);
            track1.Items.Add(block_data_a);

            tracks.Add(track);
            tracks.Add(track1);

            return tracks;
        }
    }

    public class TrackDescriptor
    {
        ObservableCollection<BlockDescriptor> _Items;

        public TrackDescriptor()
        {
            Items = new ObservableCollection<BlockDescriptor>();
        }

        public ObservableCollection<BlockDescriptor> Items { get => _Items; set => _Items = value; }

        public int Track { get => _Track; set => _Track = value; }
        public int Head { get => _Head; set => _Head = value; }
        public string BlockName { get => _BlockName; set => _BlockName = value; }

        /// <summary>
        /// Pads the track to two digits and the head to one, so Track 0 and Head 1 give text
        /// starting "T00.1"; everything between those numbers and the block name is fixed text.
        /// </summary>
        public string Content
        {
            get {
                return string.Format("T{0:D2}.{1:D1} Block=9 Density=Auto " +
               "Size=6250 (Data=xxx + Gap=yyy Start=92635 -- {2}",
                _Track, _Head,
                _BlockName
                            );
            }
        }

        private int _Track;
        private int _Head;
        private string _BlockName;
    }

    public class BlockDescriptor
    {
        public BlockDescriptor()
        {
            Items = new ObservableCollection<DataDescriptor>();
        }

        public int Sector { get => _Sector; set => _Sector = value; }
        public int Length { get => _Length; set => _Length = value; }
        public string DataName { get => _DataName; set => _DataName = value; }

        public ObservableCollection<DataDescriptor> Items { get => _Items; set => _Items = value; }

        /// <summary>
        /// Example: block_data_a shows as "ID_DATA Sector=3 Length=512".
        /// </summary>
        public string Content
        {
            get { return string.Format("{0} Sector={1} Length={2}", _DataName, _Sector, _Length); }
        }

        private int _Sector;
        private int _Length;
        private string _DataName;

        private ObservableCollection<DataDescriptor> _Items;
    }

    public class DataDescriptor
    {
        public DataDescriptor()
        {
            Value = new List<byte>();
        }

        public string Name { get => _Name; set => _Name = value; }
        public DataType Type { get => _Type; set => _Type = value; }
        public int Count { get => _Count; set => _Count = value; }
        public List<byte> Value { get => _Value; set => _Value = value; }

        /// <summary>
        /// Type prints as the enum member's name. The " Value " marker and the bytes appear only
        /// when Value is non-empty. Each byte becomes two uppercase hex digits with no separator,
        /// so the SYNC field gives "SYNC Type=MFM Count=6 Value 448944894489". Count is printed as
        /// set and is not checked against Value.Count.
        /// </summary>
        public string Content
        {
            get
            {
                string str0 = string.Format("{0} Type={1} Count={2}{3}", Name, Type, Count, Value.Count > 0 ? " Value " : "");
                foreach (var v in Value)
                    str0 += v.ToString("X2");
                return str0;
            }
        }

        private string _Name;
        private DataType _Type;
        private int _Count;
        private List<byte> _Value;
    }

    public class DataContent
    {
        public DataContent()
        {
        }
    }
    
    /// <summary>
    /// Backed by uint; Unknown is zero, so it is the Type of any DataDescriptor whose Type is never
    /// set.
    /// </summary>
    public enum DataType : uint
    {
        Unknown = 0,
        MFM = 1,
        DEC = 2,
    }
}

using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Windows.Forms;
using System.ComponentModel;

namespace DeviceTorravo
{
  // ---------------- data sampling ---------------------------------------
  internal class RamModule
  {
    public int SizeGB;
    public int Speed;
    public string Manufacturer = "";
    public string PartNumber = "";
    public string Bank = "";
    public string Slot = "";
  }
  internal class Gpu
  {
    public string Name = "";
    public string DriverVersion = "";
    public string DriverDate = "";
    public string HardwareId = "";
  }
  internal class Disk
  {
    public long Bytes;  public bool Boot;
    public bool StartPart;  // EFI system partition
    public bool RemovableBoot;  // booted from a removable drive (USB/SD)
    /// <summary>
    /// A disk counts as the system disk when it holds either the boot volume or the EFI system
    /// partition.
    /// </summary>
    public bool IsSystem { get { return Boot || StartPart; } }
    public string Model = "";
    public string Serial = "";
    public string Bus = "";     // NVMe, SATA, USB...
    public string Media = "";   // SSD, HDD
    public string Firmware = "";
    /// <summary>
    /// -1 means the drive number was not determined.
    /// </summary>
    public int Number = -1;
    /// <summary>
    /// -1 means no bus type was read.
    /// </summary>
    public int BusCode = -1;        // STORAGE_BUS_TYPE of the physical drive
    public string PnpId = "";       // PnP device id
    public string MediaType = "";
    public string Interface = "";   // bus type name
  }
  internal class Nic
  {
    public string Mac = "";
    public string Kind = "";   // "Ethernet" or "WLAN"
    public string Name = "";   // interface name
    public string Description = ""; // adapter description
    public string PnpId = "";  // PnP device id
  }
  internal class MissingDriver
  {
    public int Problem;
    public string Name = "";
    public string HardwareId = "";
    public string ClassCode = "";
    public string InstanceId = "";
  }
  internal class VolumeEncryption
  {
    public string Drive = "";
    /// <summary>
    /// Stays "unbekannt" until a state is assigned.
    /// </summary>
    public string State = "unbekannt";
    public string Text = "";
    public string Info = "";
  }
  // one row of a fact card
  internal class FactRow
  {
    /// <summary>
    /// Rows with the same Card text are grouped under one section header.
    /// </summary>
    public string Card;        // section header this row belongs to
    public string Label;
    public string Value;
    public bool Dim;
    public string Tip = "";    // hover tip
  }


}

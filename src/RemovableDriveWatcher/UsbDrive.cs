/*
 * Holds a removable drive's name, fixed at construction, and a settable model.
 */
namespace Engine.Win.RemovableDriveWatcher
{
    public class UsbDrive
    {
        public UsbDrive(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Model { get; set; }
    }
}

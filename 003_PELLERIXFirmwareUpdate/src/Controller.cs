/*
 * Carries out the user's commands on the shared DataModel singleton. It switches CurrentView
 * between the cached views, creates and releases the ZalvevexDevice2 held in DataModel.Device, and
 * copies the device's events into bound properties. StartFirmwareUpdate works on the device that
 * StartFirmwareCheck created, so a check must come before an update. The update's result code then
 * sends the user either to the done view or back to the welcome view with the device dropped.
 */
using PELLERIX.BrilaNo;
using System;
using System.Collections.Generic;
using System.Windows;
using PELLERIX.Common;

namespace PELLERIX.FirmwareUpdate
{
    class Controller: PropertyNotifyBase
    {
        public Controller()
        {
        }

        public void Close()
        {
            DataModel.Instance.MainWindow.Close();
        }

        public void StartFirmwareCheck()
        {
            DataModel.Instance.CurrentView = DataModel.Instance.CheckupControl;
            // Reset before the device is built, so bindings show init as pending until
            // InitDoneEvent fires. Assigning Device below disposes any earlier device.
            DataModel.Instance.DeviceInitDone = false;
            ZalvevexDevice2 device = new ZalvevexDevice2(DataModel.Instance.SelectedDevice.DeviceAddress.ToInt64(), true);
            device.InitDoneEvent += new EventHandler(dev_InitDoneEvent);
            DataModel.Instance.Device = device;
        }

        public void BackFromCheckUp()
        {
            DataModel.Instance.CurrentView = DataModel.Instance.WelcomeControl;
            DataModel.Instance.Device = null;
        }


        private void dev_InitDoneEvent(object sender, EventArgs e)
        {
            DataModel.Instance.DeviceInitDone = true;
        }

        public void StartFirmwareUpdate()
        {
            ZalvevexDevice2 device = DataModel.Instance.Device;
            if (device != null)
            {
                DataModel.Instance.Progress = 0;
                DataModel.Instance.ProgressStr = "";
                device.ProgressEvent += new UpdateProgressEvent(dev_ProgressEvent);
                device.OnUpdateDone += new UpdateDoneEvent(dev_OnUpdateDone);
                device.OnByteRead += new ByteReadEvent(dev_OnByteRead);
                // The image comes from getInternFirmwareUpdate, which returns null when the ID
                // matches no listed prefix or the embedded resource cannot be read.
                bool result = device.updateFirmware(DataModel.Instance.getInternFirmwareUpdate(device.DeviceID), DataModel.Instance.SelectedCOMPort);
                if (result)
                {
                    // Closing stays blocked while the update runs; dev_OnUpdateDone sets CanClose
                    // back to true on both success and failure.
                    DataModel.Instance.CanClose = false;
                    DataModel.Instance.CurrentView = DataModel.Instance.ProgressControl;
                }
                else
                {
                    // A refused start raises no event: release the handlers so a new start does not add them twice.
                    device.ProgressEvent -= new UpdateProgressEvent(dev_ProgressEvent);
                    device.OnUpdateDone -= new UpdateDoneEvent(dev_OnUpdateDone);
                    device.OnByteRead -= new ByteReadEvent(dev_OnByteRead);
                }
            }
        }

        void dev_OnByteRead(byte b)
        {
            char c = (char)b;
            string str = DataModel.Instance.ProgressStr;
            // Rolling window: at 41 characters the oldest one is dropped before appending, so the
            // text never grows past 41 (41 → 40 → 41).
            if( str.Length > 40 )
                str = str.Remove(0, 1);
            // A few specific byte values are shown as symbols; any other byte is appended as the
            // char with the same code.
            if (b == 0x2e)
                str += "\u25cb";
            else if (b == 0x11)
                str += "\u2665";
            else if (b == 0x13)
                str += "\u25cf";
            else if (b == 0x5D || b == 0x5B)
                str += "\u263a";
            else if (b == 0x3f)
                str += "\u25CA";
            else if (b == 0x40)
                str += "\u25D9";
            else
                str += c;
            DataModel.Instance.ProgressStr = str;
        }

        void dev_OnUpdateDone(int result)
        {
            // Only 1 counts as success. Any other code is formatted into the ERROR_FIRMWARE
            // resource text, and the device is released so that the next check starts fresh.
            if (result == 1)
                DataModel.Instance.CurrentView = DataModel.Instance.UpdateDoneControl;
            else
            {
                System.Windows.MessageBox.Show(string.Format((string)Application.Current.Resources["ERROR_FIRMWARE"], result));
                DataModel.Instance.CurrentView = DataModel.Instance.WelcomeControl;
                DataModel.Instance.Device = null;
            }
            DataModel.Instance.CanClose = true;
        }

        void dev_ProgressEvent(int progress)
        {
            DataModel.Instance.Progress = progress;
        }


    }
}

/*
 * Exposes one spectrometer from the MelnoDex library through an interface and class that carry
 * fixed GUIDs for COM interop, turning exceptions into plain return codes. Open probes three
 * device families in a fixed order and keeps the first device found in spectr; the other methods
 * forward to that device. A caught failure stores its message in lastErrorMessage and returns -1
 * or null, so callers read GetLastErrorMessage after a failed call. Getters that check for a
 * missing device return null or -1 until Open succeeds.
 */
using System;
using System.Runtime.InteropServices;
using MelnoDex;

namespace MelnoDexWrapper {
[Guid("92810FFB-7F93-4C03-B7FF-13835799DB87")]   // interface
public interface ISpectrometer {
    int Open();
    int Close();
    bool IsOpen();
    string GetManufacturer();
    string GetModelName();
    string GetSerialNo();
    string GetDetailedDeviceName();
    float GetExposureTime();
    int SetExposureTime(float Value);
    float GetMinExposureTime();
    float GetMaxExposureTime();
    int GetAveraging();
    int SetAveraging(int Value);
    int GetMaxAveraging();
    int StartExposure();
    int CancelExposure();
    int GetStatus();
    float[] GetData();
    int GetPixelCount();
    double[] GetWavelengths();
    float GetLoadLevel();
    string GetLastErrorMessage();
}

[Guid("8F55541E-E58D-49B4-BB7D-C3699C8BDEEE")]   // class
public class SpectrometerWrapper : ISpectrometer {
    Spectrometer spectr;
    /// <summary>
    /// Holds the message of the most recent failure only; successful calls never clear it, so it
    /// can describe an older error.
    /// </summary>
    string lastErrorMessage = "";

    public SpectrometerWrapper() {
    }

    public int Open() {
        try {
            // Reopening first closes the device already held, so a second Open does not leave the
            // earlier device open.
            if (spectr != null) spectr.Close();
            Spectrometer[] specs = Qseries.SearchDevices();
            // A later family is searched only when every earlier search returned no devices; if
            // Qseries finds one, the other two are never probed.
            if (specs.Length == 0) specs = RenvoraSpectrometer.SearchDevices();
            if (specs.Length == 0) specs = Qstick.SearchDevices();
            if (specs.Length == 0) {
                lastErrorMessage = "No spectrometer found.";
                return -1;
            }
            // When a search finds several devices, only the first is used.
            spectr = specs[0];
            spectr.Open();
            return 0;
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return -1;
        }
    }

    public int Close() {
        try {
            // With no device held, this call throws, and the catch reports it as -1 with that
            // exception's message.
            spectr.Close();
            // Clearing the field makes IsOpen return false and the null-checked getters return
            // null or -1.
            spectr = null;
            return 0;
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return -1;
        }
    }

    public bool IsOpen() {
        if (spectr == null) return false;
        return spectr.IsOpen;
    }

    public string GetManufacturer() {
        if (spectr == null) return null;
        return spectr.Manufacturer;
    }

    public string GetModelName() {
        if (spectr == null) return null;
        return spectr.ModelName;
    }

    public string GetSerialNo() {
        if (spectr == null) return null;
        return spectr.SerialNo;
    }

    public string GetDetailedDeviceName() {
        if (spectr == null) return null;
        return spectr.DetailedDeviceName;
    }

    public float GetExposureTime() {
        if (spectr == null) return -1;
        return spectr.ExposureTime;
    }

    public int SetExposureTime(float Value) {
        try {
            // There is no null check here, so calling this before Open throws inside the try and
            // returns -1, just as a rejected value would.
            spectr.ExposureTime = Value;
            return 0;
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return -1;
        }
    }

    public float GetMinExposureTime() {
        if (spectr == null) return -1;
        return spectr.MinExposureTime;
    }

    public float GetMaxExposureTime() {
        if (spectr == null) return -1;
        return spectr.MaxExposureTime;
    }

    public int GetAveraging() {
        if (spectr == null) return -1;
        return spectr.Averaging;
    }

    public int SetAveraging(int Value) {
        try {
            spectr.Averaging = Value;
            return 0;
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return -1;
        }
    }

    public int GetMaxAveraging() {
        if (spectr == null) return -1;
        return spectr.MaxAveraging;
    }

    public int StartExposure() {
        try {
            spectr.StartExposure();
            return 0;
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return -1;
        }
    }

    public int CancelExposure() {
        try {
            spectr.CancelExposure();
            return 0;
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return -1;
        }
    }

    public int GetStatus() {
        try {
            // Casts the library's status value to int, so callers compare against its numeric
            // values; -1 signals that the status could not be read.
            return (int)spectr.Status;
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return -1;
        }
    }

    public float[] GetData() {
        try {
            // Returns the device's spectrum array, or null on failure; a null result means the
            // reason is in GetLastErrorMessage.
            return spectr.GetSpectrum();
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return null;
        }
    }

    public int GetPixelCount() {
        if (spectr == null) return -1;
        return spectr.PixelCount;
    }

    public double[] GetWavelengths() {
        try {
            return spectr.GetWavelengths();
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return null;
        }
    }

    public float GetLoadLevel() {
        try {
            // -1 here means the read failed, not a measured load level.
            return spectr.LoadLevel;
        } catch (Exception ex) {
            lastErrorMessage = ex.Message;
            return -1;
        }
    }

    public string GetLastErrorMessage() {
        // Returns an empty string if no failure has been recorded since construction.
        return lastErrorMessage;
    }
}
}

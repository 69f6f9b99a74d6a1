/*
 * Holds the shared vocabulary for device communication: result and error codes, key identifiers,
 * and the selector values used to query or set trainer, training and device-handle information. It
 * also holds the callback delegates that report logging, key presses, online status, search
 * results and progress.
 */
using System;

namespace GARVATRO.Device
{
    /// <summary>
    /// Result of looking for a device; only zero means a single supported device was found.
    /// </summary>
    public enum DeviceDetectionCodeEnum
    {
        ddceOK                  = 0,
        ddceNoDeviceFound       = 1,
        ddceDeviceNotUnique     = 2,
        ddceDeviceNotSupported  = 3,
    }

    // Callbacks


    public delegate void CommunicationLogEvent(string port, Int64 btAddr, bool inOut, string msg);
    
    // Events

    public delegate void KeyPanelEvent(KeyPanelEventArgs args);
    public delegate void DeviceOnlineStatusEvent(DeviceOnlineStatusEventArgs args);

    public delegate void ControllerEvent(ControllerEventArgs args);
    /// <summary>
    /// Reports the end of a device search as an integer result together with the port number
    /// involved.
    /// </summary>
    public delegate void SearchDeviceEndEvent(int res, int port);
    /// <summary>
    /// Same as above for Bluetooth searches, where the device is identified by a 64-bit address
    /// instead of a port.
    /// </summary>
    public delegate void SearchBTDeviceEndEvent(int res, Int64 btAddr, bool isSmart);
    public delegate void ProgressEvent(int progress);

    /// <summary>
    /// Eight key identifiers numbered 0 to 7. Each of the two panels has its own left and right
    /// entry.
    /// </summary>
    public enum ControllerKeys
    {
        ckBack              = 0,
        ckInfo              = 1,
        ckOk                = 2,
        ckWheel             = 3,
        ckLeftPanelLeft     = 4,
        ckLeftPanelRight    = 5,
        ckRightPanelLeft    = 6,
        ckRightPanelRight   = 7,
    }

    /// <summary>
    /// Every value is zero or negative, and the numbering has gaps (-7 to -9, -16 to -19). An
    /// integer from the device outside these values still casts to this type but matches no named
    /// member.
    /// </summary>
    public enum ERRORCODES
    {	
        Error_OK        =		    0,	
        Error_SUCCESS    =		-30,	/* Status = 0; up to this value all is OK */
        Error_GNOPORT	=			-22,
        Error_GWRONG	=			-21,
        Error_GOFFLINE	=			-20,	/* Status = -1; lower this value all is someway wrong */
        Error_OLDELNERIO =			-15,	
        Error_ILLELNERIO =			-14,	
        Error_NOELNERIO	=			-13,	
        Error_USEDPORT   =			-12,
        Error_NOPORT	=			-11,
        Error_ABORT 	=			-10,	
        Error_VLISTE =				-6,
        Error_GLISTE =				-5,
        Error_PAR2		=			-4,	
        Error_PAR1		=			-3,	
        Error_HANDLE		=		-2,	
        Error_COMMON		=		-1	
    }

    /// <summary>
    /// Tells whether a key event came from the panel or from the device itself; zero is the unset
    /// default.
    /// </summary>
    public enum KeyEventSource 
    {
        kesUnknown = 0,
        kesPanel   = 1,
        kesDevice  = 2,
    }

    /// <summary>
    /// Selects which text item to query. The value 10 stands apart from the 1 to 4 sequence.
    /// </summary>
    public enum TrainerStringInfoType 
    { 
        TSIT_NONE		        = 0,   
        TSIT_TrainerBez	        = 1,   
        TSIT_ClassBez	        = 2,   
        TSIT_GruppenBez	        = 3,   
        TSIT_TrainerFlags       = 4,
        TSIT_HANDLE_INFOS	    = 10,
    }

    /// <summary>
    /// Selects which numeric trainer property to query. Values 12 to 19 are unassigned, so a gap
    /// separates 11 from 20.
    /// </summary>
    public enum TrainerInfoType { 
        TIT_NONE			    = 0,	
        TIT_TrainerID		    = 1, 	
        TIT_MinValue		    = 2, 	
        TIT_MaxValue		    = 3,	
        TIT_ValueStep		    = 4, 	
        TIT_MinInclination 	    = 5,	
        TIT_MaxInclination 	    = 6,	
        TIT_DeviceType 		    = 7, 	
        TIT_DeviceClassIdx 	    = 8,	
        TIT_SPEED60RPM 		    = 9, 	
        TIT_PowerFaktor 		= 10, 	
        TIT_kJFaktor 			= 11, 	
        TIT_sGeraetFailID		= 20, 	
    }

    /// <summary>
    /// Selects the value written to a device. Values 4 and 10 are unassigned, so these codes are
    /// not positions in a table.
    /// </summary>
    public enum TrainingsSetDataType {	
        TDS_NONE			    = 0,	
        TDS_Power				= 1,	
        TDS_Pitch				= 2, 	
        TDS_Speed				= 3, 	
        TDS_Dist				= 5,	
        TDS_Joule				= 6, 	
        TDS_Time 				= 7, 	
        TDS_Strokes				= 8, 	
        TDS_SpeedOverride		= 9,	
        TDS_FTPanlernen         = 11,	
    };

    /// <summary>
    /// Selects the measured value read back from a device. Values 15 to 19 are unassigned between
    /// the averages and the range and fitness entries.
    /// </summary>
    public enum TrainingsDataType {	
        TDG_NONE			    = 0,	
        TDG_Pulse			    = 1,	
        TDG_RPM				    = 2,
        TDG_Speed			    = 3,
        TDG_ActSpeed		    = 4, 	
        TDG_Dist			    = 5,	
        TDG_Power			    = 6,	
        TDG_ActPower		    = 7,	
        TDG_Joule			    = 8,	
        TDG_Time			    = 9,
        TDG_Pitch			    = 10,
        TDG_ActPitch		    = 11,	
        TDG_Strokes 		    = 12,	
        TDG_MaxPower		    = 13,	
        TDG_AvPower 		    = 14,	
        TDG_PowerRange		    = 20,
        TDG_HasFitness		    = 21,
        TDG_GetFitness 		    = 22,	
        TDG_FitMaxPuls 		    = 23,	
        TDG_FitMinPuls 		    = 24,	
        TDG_SPM              = 25,	
    }

    /// <summary>
    /// Selects the kind of course data; zero means none, as in the other selector enums.
    /// </summary>
    public enum TypeKursDaten { 
        TKD_NONE = 0, 
        TKD_ERGO = 1, 
        TKD_TRAINER = 2, 
        TKD_XML = 3 
    };

    /// <summary>
    /// Selects a device function to trigger; zero means none.
    /// </summary>
    public enum GeraeteFunktionsInfoType {  
        TGF_NONE			= 0,
        TGF_RESET 			= 1, 
        TGF_TESTLB 			= 2, 
        TGF_RECOVERY 		= 3
    };

    /// <summary>
    /// Selects handle information. The numbering has gaps after 4, 13, 17 and 23.
    /// </summary>
    public enum GeraeteHandleInfoType { 
        TGH_NONE			= 0,
        TGH_GERAETPORT		= 1, 
        TGH_GERAETID 		= 2, 
        TGH_TASTERPORT 		= 3, 
        TGH_TASTERINFOS 	= 4,
        TGH_TASTERAKT		= 10,	
        TGH_TASTERCHECKED	= 11,	
        TGH_TASTERDONGLEOK 	= 12,	
        TGH_G_KIFALLBACK 	= 13,	
        TGH_GNEUEDATEN		= 15,
        TGH_GONLINESTATUS	= 16,
        TGH_GID_AKT			= 17,
        TGH_GRUNNING        = 21,
        TGH_GRECOVERY       = 22,
        TGH_GPASSIV         = 23
    };
}

/*
 * Lists the commands a calibration accepts and the states it reports. Both enums are int-based, so
 * each member's value is its position, counting from zero.
 */
namespace ObdeNo.IMUCalibration
{
    public enum CalibrationCommands : int
    {
        CANCEL,
        DONE,
        FINISH_COLLECTION,
        CHECK_PRECONDITIONS,
        GET_GPS,
        GET_POINTS,
        APPLY_CALIBRATION,
    }

    public enum CalibrationStates : int
    {
        IDLE,
        ERROR,
        READY_FOR_FIX,
        GETTING_GPS_FIX,
        SUCCESS,
        READY_FOR_CALIBRATION,
        COLLECTING_POINTS,
        WAITING_FOR_SAVE_CONFIRMATION
    }
}

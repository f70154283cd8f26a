namespace LansaTra.AccpacAPI
{
    /// <summary>
    /// Result codes returned by file, database and password operations. Values are fixed integers
    /// compared against returned codes, so changing one breaks matching; they are grouped in
    /// numeric bands with gaps between groups.
    /// </summary>
    public static class Ecodes
    {
        public const int SUCCESS      =  0; // File function completed without error
        public const int OPEN         =  1; // Can't open file; file's flags prevent access
        public const int CLOSE        =  2; // An error occurred closing the file; possible that portions of the file buffer could not be written to disk
        public const int SEEK         =  3; // An error occurred seeking within a file
        public const int READ         =  4; // An error occurred reading a file
        public const int WRITE        =  5; // An error occurred writing to a file
        public const int EOF          =  6; // File reached the end of file-mark
        public const int DISK_FULL    =  7; // Disk is full
        public const int BAD_DATA     =  8; // Invalid record layout
        public const int NO_ACCESS    =  9; // Security does not allow this function to be carried out
        public const int CREATE       = 10; // An error occurred creating a file; possibly already exists with the same name
        public const int DELETE       = 11; // An error occurred deleting a file; possibly file not exists
        public const int LOCK         = 12; // File lock failed, could not be locked
        public const int BAD_HANDLE   = 13; // An invalid file handle given to a File Object
        public const int BAD_FILE     = 14; // An invalid file name (should be File Name, not Path) has been set as property
        public const int BAD_PATH     = 15; // An invalid path has been set as property
        /// <summary>
        /// Codes 16 to 30 are unassigned here; database-level errors start at 31.
        /// </summary>
        public const int BAD_PW       = 31; // Invalid password on database
        public const int BUFFER_SIZE  = 32; // Data could not fit in buffer
        public const int NO_MEMORY    = 33; // COM; possibly Out of Memory. Accpac uses COM automatically
        public const int NO_HANDLES   = 34; // No room for any more files (max of 255)
        /// <summary>
        /// Record-level key errors use the 50 band.
        /// </summary>
        public const int DUPLICATE_KEY= 50; // A duplicate key was detected
        public const int NOT_FOUND    = 51; // Record is not on the file
        /// <summary>
        /// Password policy results occupy 70 to 77; a returned value in this band means the logon
        /// or change was refused for a policy reason.
        /// </summary>
        public const int PW_MUSTCHANGE= 70; // You have to change your password
        public const int PW_LOCKEDOUT = 71; // Password locked out after too many tries
        public const int PW_DISABLED  = 72; // Password has been disabled
        public const int PW_NOTCOMPLEX= 73; // Must be more complex
        public const int PW_TOOSHORT  = 74; // Password to short
        public const int PW_NOTFORTODAY=75; // You are not allowed to logon today
        public const int PW_ALREADYUSED=76; // You have used that password already
        public const int PW_NOSETTIME = 77; // No time for password change
    }
}

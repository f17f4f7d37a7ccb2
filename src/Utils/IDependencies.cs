using ROAHelper.Logger;
using System;

namespace ROAHelper.Utils
{
    /// <summary>
    /// represents the common interface which is used to return the methods present in various Utilities of the system
    /// </summary>
    public interface IDependencies
    {
        /// <summary>
        /// Returns the handle to the calling appliCATION 
        /// </summary>
        /// <returns>Handle</returns>
        IntPtr GetQBMainWindow();
               
        /// <summary>
        /// Returns the Parsed data from INI File
        /// </summary>
        /// <param name="keySection">module name</param>
        /// <param name="keyName">value to be read</param>
        /// <returns>parsed value</returns>
        int GetINI(string keySection, string keyName);

        /// <summary>
        /// Reads QBW INI Values for App specific workflows
        /// </summary>
        /// <param name="keySection"></param>
        /// <param name="keyName"></param>
        /// <returns></returns>
        int GetQbwINI(string keySection, string keyName);

        /// <summary>
        /// To get the Log file directory to write logs of the applications consuming the dll.
        /// </summary>
        /// <returns>Log file Path</returns>
        string GetLogFileDirectory();

        ///<summary> 
        /// method which returns the data directory
        /// </summary>
        /// <returns> Application Data Folder Path</returns>
        string GetDataFolder();

    }
}

/*
 * Holds FTP transfer settings as public fields with defaults. The server and log roots are fixed,
 * and the download root is built from the configured root path.
 */
using PelteTor.Common;
using System.CodeDom;
using PelteTor.Modules;

namespace PelteTor.Service
{
    /// <summary>
    /// FTP下载和上传的配置
    /// </summary>
    public class FtpHelperUsrCfg
    {
        public string XXX = "ftpuser";
        public string YYY = "YOUR_FTP_PASSWORD";
        
        public string FTPRoot = "ftp://203.0.113.10/";
        public string FTPLogRoot = "ftp://203.0.113.10/UniSeries/Log/";

        public string FTPPath = "";
        /// <summary>
        /// This is a field initializer, so the configured root path is read again each time an
        /// instance is constructed, with a slash added.
        /// </summary>
        public string DownLoadRoot = mConfig.GetRootPath()+"/";
        public string LocalFTPRoot = "";
        public string LocalDiagRoot = "";     
    }


}

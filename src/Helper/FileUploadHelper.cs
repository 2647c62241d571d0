/*
 * Saves Base64 files from a request message to disk and records each one, or an existing local
 * path, as an upload-log row in the database. UploadFile checks the message and hands off to
 * getUploadFiles. That method decodes every file, writes it under the folder from
 * generateUploadFolderPath, then inserts one log row per file in a single batch. Both paths return
 * an error code that is null on success and output the log rows they built.
 */
using CounsellorBL.BLStructure;
using Newtonsoft.Json.Linq;
using OT.COM.ArsenalDB;
using OT.COM.SignalerMessage;
using SoldierData.EnterprizeV4;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CounsellorBL.Helper
{
    /// <summary>
    /// 提供檔案上傳各項功能
    /// </summary>
    public class FileUploadHelper : DBService
    {
        /// <summary>
        /// 上傳參數
        /// </summary>
        private readonly FileUploadInfo _fuiInst;

        /// <summary>
        /// 上傳Upload log主要的Table，必須實作
        /// </summary>
        public override string MainTable
        {
            get
            {
                return nameof(tb_sys_uploadlog);
            }
        }
        
        /// <summary>
        /// 建構子
        /// </summary>
        /// <param name="i_fuiInst"></param>
        /// <param name="i_crm"></param>
        public FileUploadHelper(FileUploadInfo i_fuiInst, CRequestMessage i_crm)
        {
#pragma warning disable CS0618 // 類型或成員已經被取代
            // The request is kept as OriRequest, whose module UploadLocalFile copies into its log
            // row.
            OriRequest = i_crm;
#pragma warning restore CS0618 // 類型或成員已經被取代
            _fuiInst = i_fuiInst;
        }
        
        /// <summary>
        /// 根據訊息傳回的檔案，將檔案上傳至伺服器並傳回已上傳的檔案路徑
        /// </summary>
        /// <param name="i_crm">上傳必須要有檔案在i_crm.param[files]中</param>
        /// <param name="o_lRes">檔案的完整目錄位置</param>
        /// <param name="i_sfolderpath">基本目錄下的子資料夾名稱，null表示使用i_crm.module</param>
        /// <returns></returns>
        public string UploadFile(CRequestMessage i_crm, out List<tb_sys_uploadlog> o_lRes, string i_sfolderpath = null)
        {
            o_lRes = null;
            // A null message returns msg.param_not_expected with a null output list.
            if (null == i_crm)
            {
                return "msg.param_not_expected";
            }

            return getUploadFiles(i_crm, out o_lRes, i_sfolderpath);
        }



        /// <summary>
        /// 根據訊息傳回的檔案，將檔案上傳至伺服器並傳回已上傳的檔案路徑
        /// </summary>
        /// <param name="i_crmInput">上傳必須要有檔案在i_crmInput.param[files]中</param>
        /// <param name="o_lRes">檔案的完整目錄位置</param>
        /// <param name="i_sfolderpath">基本目錄下的子資料夾名稱，null表示使用i_crmInput.module</param>
        /// <returns></returns>
        private string getUploadFiles(CRequestMessage i_crmInput, out List<tb_sys_uploadlog> o_lRes, string i_sfolderpath = null)
        {
            List<tb_sys_uploadlog> reSuccessIns = null;
            string reErrorStr = null;
            List<UploadFiles> uploadInfo = new List<UploadFiles>();
            // Files arrive as a JSON array of objects with name and bstring fields. A missing or
            // empty array yields no error and a null output list.
            JArray files = i_crmInput.param["files"] as JArray;
            if (null != files && files.Count != 0)
            {
                // Logger and RootPath of the upload settings must both be set before anything is
                // written.
                if (null == _fuiInst.Logger || null == _fuiInst.RootPath)
                {
                    reErrorStr = "msg.param_not_expected";
                }
                else
                {
                    string subFolderName = generateUploadFolderPath(i_sfolderpath);
                    List<tb_sys_uploadlog> ltAllLogs = new List<tb_sys_uploadlog>();
                    foreach (var file in files)
                    {
                        UploadFiles info = new UploadFiles
                        {
                            UploadName = file["name"].ToString()
                        };
                        string base64 = (string)file["bstring"];
                        // bstring is split at its first comma: the part before it is kept as
                        // FileMeta and the rest is decoded as Base64. A string with no comma makes
                        // Substring throw.
                        int iSplit = base64.IndexOf(',', StringComparison.OrdinalIgnoreCase);
                        info.FileMeta = base64.Substring(0, iSplit);
                        // A new file-name prefix is generated for every file, and the stored name
                        // is that prefix plus the uploaded file's extension.
                        string prefixFileName = generateUploadFolderName(i_crmInput);
                        byte[] bytes = Convert.FromBase64String(base64.Substring(iSplit + 1));
                        string localFileFullPath = Path.Combine(subFolderName, string.Format(CultureInfo.CurrentCulture, "{0}{1}", prefixFileName, Path.GetExtension(file["name"].ToString())));
                        // Files are written before any log row is inserted, so a failed insert
                        // leaves the written files on disk.
                        File.WriteAllBytes(localFileFullPath, bytes);
                        info.FilePath = localFileFullPath;
                        uploadInfo.Add(info);
                        ltAllLogs.Add(new tb_sys_uploadlog
                        {
                            uid = Guid.NewGuid().ToString(),
                            module = i_crmInput.module,
                            name = file["name"].ToString(),
                            path = localFileFullPath.Substring(_fuiInst.RootPath.Length)
                        });
                    }
                    reSuccessIns = ltAllLogs;
                    if (reSuccessIns.Count > 0)
                    {
                        // 執行上傳上傳記錄
                        List<Command> cmds = new List<Command>();
                        foreach (var fileData in ltAllLogs)
                        {
                            cmds.Add(Command.SetupInsertCmd(fileData));
                        }
                        // OriRequest is set to this message before GetDefaultSystemColumnInfo is
                        // called for the insert.
                        this.OriRequest = i_crmInput;
                        
                        // All inserts go through one RunEditCmds call, and the error code comes
                        // from the command list. o_lRes still receives the built rows when an
                        // error is reported.
                        ArsenalDBMgr.GetInst(cmds[0], this.GetDefaultSystemColumnInfo()).RunEditCmds(cmds);
                        reErrorStr = GetLastErrorCode(cmds);
                    }
                }
            }
            o_lRes = reSuccessIns;
            return reErrorStr;
        }

        /// <summary>
        /// Records an existing file path without copying or reading the file. The name is the last
        /// segment after either kind of slash, so D:\docs\a.pdf gives a.pdf, and the module comes
        /// from OriRequest, or null if none was set.
        /// </summary>
        public string UploadLocalFile(string i_sLocalFile, out tb_sys_uploadlog o_ulData)
        {
            string reError = null;
            tb_sys_uploadlog ul = null;
            if (null == i_sLocalFile)
            {
                reError = "msg.param_not_expected";
            }
            else
            {
                string[] name = i_sLocalFile.Split("\\/".ToCharArray());
                var ulIns = new tb_sys_uploadlog()
                {
                    uid = Guid.NewGuid().ToString(),
                    module = OriRequest?.module,
                    path = i_sLocalFile,
                    name = name[name.Length - 1]
                };

                // 執行上傳上傳記錄
                Command cmd = Command.SetupInsertCmd(ulIns);
                
                ArsenalDBMgr.GetInst(cmd, this.GetDefaultSystemColumnInfo()).RunEditSingleCmd(cmd);
               
                if (!cmd.IsSuccess)
                {
                    reError = DBService.GetLastErrorCode(cmd);
                }
                else
                {
                    ul = ulIns;
                }
            }
            o_ulData = ul;
            return reError;
        }
    }
}

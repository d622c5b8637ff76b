/*
 * Gives each operation one fixed pipeline. ExecuteOperation resolves the caller's profile unless
 * the operation allows anonymous calls. It then calls FillPipelineData, FillCurrentDataForAudit
 * when auditing, ValidateRequest, BeforeExecute and Execute in that order. It writes an audit row
 * only when the response still reports success. Subclasses supply Execute and may override the
 * other steps; they signal failure by throwing or by setting response.Success. Any exception
 * thrown inside the pipeline becomes a failed response instead of propagating. The unit of work is
 * created on first use through CurrentUow and disposed after each call, so it lasts for one
 * operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message;
using Framework.Definitions;
using Framework.Manager;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;
using SOLRANEX.EntityDBHelper;
using ResourceManager = Common.Constants.Resources.SOLRANEX_App_GlobalResources;

namespace Framework.Core
{
    /// <summary>
    /// The pipeline every operation runs through: the caller's profile, the pipeline and audit data,
    /// validation, execution, the error handling and the audit row.
    /// </summary>
    public abstract class TransformOperationBase<T, R>
        where T : RequestBase
        where R : ResponseBase, new()
    {
        /// <summary>
        /// Backing field of CurrentUow; it is reset to null in the finally block so the next call
        /// starts a new unit of work.
        /// </summary>
        private UnitOfWork currentUow;

        public bool IsBackgroundTask { get; set; }
        public bool AllowAnonymous { get; set; }

        protected bool IsAllowAudit { get; set; }
        protected string PipelineMagicField { get; set; }
        protected string PipelineOperation { get; set; }
        protected string PermisionForApproved { get; set; }
        protected long? BankIdForAudit { get; set; }
        protected string PipelineAction { get; set; }
        /// <summary>
        /// Set by FillCurrentDataForAudit before validation; SaveAudit writes it as OldData beside
        /// the request as NewData.
        /// </summary>
        protected T CurrentDataForAudit { get; set; }
        protected UserProfile profile { get; set; }

        protected UnitOfWork CurrentUow
        {
            get { return currentUow ?? (currentUow = new UnitOfWork()); }
        }

        protected string CubePwmsChannelId
        {
            get { return ResourceManager.Setting("SOLRANEX_PWMS_CHANNEL_ID", "1"); }
        }

        protected string CubePwmsSecretKey
        {
            get { return ResourceManager.Setting("SOLRANEX_PWMS_SECRET", "pwms-secret"); }
        }

        public virtual string ReportFileName
        {
            get { return GetType().Name; }
        }

        public R ExecuteOperation(T request)
        {
            // Starts as success; only a pipeline step or a catch block below turns it to Failure.
            R response = new R { Success = SuccessEnum.Success };
            try
            {
                if (!AllowAnonymous)
                {
                    // CurrentUserId takes precedence over UserId; the profile's id is then written
                    // back into both, so every later step sees the resolved user.
                    profile = UserProfileDBHelper.GetUserProfile(request.CurrentUserId ?? request.UserId);
                    if (profile == null)
                    {
                        response.Success = SuccessEnum.Failure;
                        response.Errors = new List<string> { "Unauthorized" };
                        // Returns before any pipeline step runs, so no audit row is written.
                        return response;
                    }
                    request.CurrentUserId = request.UserId = profile.UserId;
                }

                FillPipelineData(request);
                if (IsAllowAudit)
                {
                    FillCurrentDataForAudit(request);
                }
                ValidateRequest(request);
                BeforeExecute(request, response);
                Execute(request, response);

                // A response that Execute marked as failed without throwing gets no audit row.
                if (IsAllowAudit && response.Success == SuccessEnum.Success)
                {
                    SaveAudit(request);
                }
            }
            catch (SOLRANEXBusinessException ex)
            {
                // A business exception passes its message to the caller without being logged, and
                // no error ticket is set.
                response.Success = SuccessEnum.Failure;
                response.Errors = new List<string> { ex.Message };
            }
            catch (Exception ex)
            {
                // Any other exception is logged, and its ticket is returned so the caller can
                // match the response to the log entry.
                response.Success = SuccessEnum.Failure;
                response.Errors = new List<string> { ex.Message };
                response.ErrorTicket = LogManager.LogException(ex);
            }
            finally
            {
                // Runs on every path, including the early unauthorized return.
                currentUow?.Dispose();
                currentUow = null;
            }
            return response;
        }

        public virtual void FillPipelineData(T requestParameter) { }

        public virtual void FillCurrentDataForAudit(T requestParameter) { }

        protected virtual void ValidateRequest(T requestParameter) { }

        protected virtual void BeforeExecute(T requestParameter, R responseParameter) { }

        protected abstract void Execute(T requestParameter, R responseParameter);

        /// <summary>
        /// The default export is empty; an operation overrides it to build the CSV text that
        /// CallGetAndSaveExportFile writes.
        /// </summary>
        public virtual StringBuilder GetExportFile(T requestParameter, R responseParameter)
        {
            return new StringBuilder();
        }

        /// <summary>Writes the export of GetExportFile to a .csv file in the export folder.</summary>
        protected string CallGetAndSaveExportFile(T requestParameter, R responseParameter)
        {
            string folder = ResourceManager.Setting("SOLRANEX_EXPORT_DIR", Path.Combine(Path.GetTempPath(), "solranex-export"));
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            // The name joins ReportFileName and the local time to the millisecond, so two exports
            // of one report get different names unless they are made within the same millisecond.
            string path = Path.Combine(folder, string.Format("{0}_{1:yyyyMMddHHmmssfff}.csv", ReportFileName, DateTime.Now));
            File.WriteAllText(path, GetExportFile(requestParameter, responseParameter).ToString());
            return path;
        }

        /// <summary>
        /// Serialises the pipeline fields, the old data and the request into one JSON document,
        /// stored as the audit's Data.
        /// </summary>
        private void SaveAudit(T request)
        {
            string data = JsonConvert.SerializeObject(new
            {
                PipelineOperation,
                PipelineAction,
                PipelineMagicField,
                BankIdForAudit,
                PermisionForApproved,
                OldData = CurrentDataForAudit,
                NewData = request
            });
            AuditsDBHelper.SaveAudit(new Audit
            {
                SessionId = request.AuditLogSessionId ?? request.SessionId,
                UserId = profile != null ? profile.UserId : request.UserId,
                UserName = profile != null ? profile.UserName : null,
                Data = data
            });
        }
    }
}

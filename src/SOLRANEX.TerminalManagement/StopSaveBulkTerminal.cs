/*
 * Stops a running bulk terminal job at the request of the user who owns it. ValidateRequest loads
 * the master record, checks its owner and status, and keeps it in a private property. Execute then
 * requires the record to still be in the cached list, marks it StoppedByUser, saves it and swaps
 * the cached entry for the updated object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Manager;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class StopSaveBulkTerminal : StopSaveBulkTerminal<StopSaveBulkTerminalReq, StopSaveBulkTerminalRes>
    {
    }

    public class StopSaveBulkTerminal<T, R> : TransformOperationBase<T, R>
        where T : StopSaveBulkTerminalReq, new()
        where R : StopSaveBulkTerminalRes, new()
    {
        /// <summary>
        /// ValidateRequest sets this and Execute reads it, so Execute depends on validation having
        /// already run on the same instance.
        /// </summary>
        private BulkTerminalMaster BulkTerminalMaster { get; set; }

        protected override void ValidateRequest(T requestParameter)
        {
            if (requestParameter.BulkTerminalMasterId <= 0)
            {
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }

            BulkTerminalMaster = BulkTerminalMasterDBHelper.GetBulkTerminalMaster(requestParameter.BulkTerminalMasterId);

            if (BulkTerminalMaster == null)
            {
                throw new SOLRANEXSystemException("Bulk Terminal Master File not Found");
            }

            if (BulkTerminalMaster != null &&
                BulkTerminalMaster.UserId != profile.UserId)
            {
                throw new SOLRANEXSystemException("User unAuthorized to save this bulk Terminal file");
            }

            // A record whose Status is null passes this check, because only a non-null status
            // other than Running is rejected.
            if (BulkTerminalMaster != null &&
                BulkTerminalMaster.Status != (Int32)BulkTerminalMasterStatus.Running)
            {
                if (BulkTerminalMaster.Status != null)
                {
                    throw new SOLRANEXSystemException("This file is not enabled to stop execution, Current status " + ((BulkTerminalMasterStatus)BulkTerminalMaster.Status).ToString());
                }
            }
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            // If the record is missing from the cached list, the call reports that the file was
            // already stopped and returns a Failure result instead of throwing an exception.
            if (!CacheManager.Instance.BulkTerminalMasterList.Any(x => x.Id == BulkTerminalMaster.Id))
            {
                responseParameter.Errors = new List<String>();
                responseParameter.Errors.Add("This file execution already stopped before");
                responseParameter.Success = Framework.Definitions.SuccessEnum.Failure;
                return;
            }
            else
            {
                BulkTerminalMaster.Status = (Int32)BulkTerminalMasterStatus.StoppedByUser;
                BulkTerminalMaster.UpdateDate = DateTime.Now;

                // The record is saved before the cache is touched, so a failed save leaves the
                // cached entry unchanged.
                BulkTerminalMasterDBHelper.SaveBulkTerminalMaster(BulkTerminalMaster);

                // Replaces the cached entry with the same Id by the updated instance, so later
                // cache readers see StoppedByUser.
                var oldBulkTerminalMaster = CacheManager.Instance.BulkTerminalMasterList.FirstOrDefault(x => x.Id == BulkTerminalMaster.Id);
                CacheManager.Instance.BulkTerminalMasterList.Remove(oldBulkTerminalMaster);
                CacheManager.Instance.BulkTerminalMasterList.Add(BulkTerminalMaster);
            }

            responseParameter.Success = Framework.Definitions.SuccessEnum.Success;
        }
    }
}

/*
 * Picks a random terminal id that is not in the cached terminal id list, books it in the cache and
 * returns it as Maxvalue. All drawing and booking runs under a lock, with up to 101 passes before
 * a business exception is raised.
 */
using System;
using System.Linq;

using Common.Constants;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Manager;

namespace SOLRANEX.TerminalManagement
{
    public class NewTerminalId : NewTerminalId<NewTerminalIdReq, NewTerminalIdRes>
    {
    }
    
    public class NewTerminalId<T, R> : TransformOperationBase<T, R>
        where T : NewTerminalIdReq, new()
        where R : NewTerminalIdRes, new()
    {
        /// <summary>
        /// A static field in a generic class gives one lock object per closed type, so every call
        /// through NewTerminalId shares it.
        /// </summary>
        private static readonly object obj = new object();

        protected override void Execute(T requestParameter, R responseParameter)
        {
            lock (obj)
            {
                double min = TerminalModuleConstants.TerminalIdsFrom;
                double max = TerminalModuleConstants.TerminalIdsTo;
                int numberOfTries = 0;
                Random rand = new Random();
                // NextDouble is in [0,1), so the floored value runs from min to just below max;
                // for example, min 1000, max 2000 and a draw of 0.25 give 1250.
                decimal RandomTerminalId = (decimal)(Math.Floor(rand.NextDouble() * (max - min) + min));
                // FirstOrDefault yields 0 for a decimal list with no match, so a positive result
                // means the id is already in use.
                decimal terminalId = CacheManager.Instance.TerminalIDsList .FirstOrDefault(s => s == RandomTerminalId);
                responseParameter.Success = Framework.Definitions.SuccessEnum.Success;

                do
                {
                    if (terminalId > 0)
                    {
                        RandomTerminalId = (decimal)(Math.Floor(rand.NextDouble() * (max - min) + min));
                        terminalId = CacheManager.Instance.TerminalIDsList .FirstOrDefault(s => s == RandomTerminalId);
                    }
                    else
                    {
                        // When booking is refused, a fresh id is drawn and then checked on the
                        // next pass.
                        if (CacheManager.Instance.AddNewBookedTerminalId( RandomTerminalId))
                        {
                            responseParameter.Maxvalue = RandomTerminalId;
                            break;
                        }
                        else
                        {
                            RandomTerminalId = (decimal)(Math.Floor(rand.NextDouble() * (max - min) + min));
                            terminalId = CacheManager.Instance.TerminalIDsList.FirstOrDefault(s => s == RandomTerminalId);
                        }
                    }

                    numberOfTries++;
                    
                } while (numberOfTries <= 100);

                // Reached when no pass booked an id; Success was already set, but the exception
                // ends the call instead.
                if (responseParameter.Maxvalue <= 0)
                {
                    throw new SOLRANEXBusinessException("Can't Generate New TerminalId");
                }

            }
            
        }
    }
}

/*
 * Polls a Windows print queue and reduces its jobs to one status string. GetPrintQueueStatus
 * refreshes the queue, takes its job collection once, then loops over those jobs, sleeping a
 * second before each one. It ends early with a failure status on the first faulty job, or returns
 * Success once a job is done, the pending count reaches 30, or no job exists. The calling thread
 * is blocked throughout, and progress goes to the supplied logger.
 */
using System;
using System.Linq;
using System.Printing;
using System.Threading;

namespace MelviTec.Services
{
    public class PrintStatus
    {
        /// <summary>
        /// Status names the method returns; each value equals its field name.
        /// </summary>
        public static string Success = "Success";
        public static string UserIntervention = "UserIntervention";
        public static string None = "None";
        public static string PaperOut = "PaperOut";
        public static string Offline = "Offline";
        public static string Error = "Error";
        public static string Delete = "Delete";
        public static string Blocked = "Blocked";
        public static string GetPrintQueueStatus(PrintQueue pq, Microsoft.Extensions.Logging.ILogger logger)
        {
            logger.LogInformation("entered status queue");
            pq.Refresh();

            logger.LogInformation("refreshed status queue");
            var jobs = pq.GetPrintJobInfoCollection();

            // With no jobs the loop is skipped and Success is returned at once.
            var working = jobs.Any();
            var count = 0;

            // The count rises once per job that is neither done nor failed, each after a one-second
            // sleep, so with one job the wait is about 30 seconds.
            while (working && count < 30)
            {
                pq.Refresh();
                foreach (var job in jobs)
                {
                    // The sleep runs before each job is checked, so a pass lasts about one second
                    // per job.
                    Thread.Sleep(1000);

                    logger.LogInformation("job " + job.Name);
                    logger.LogInformation("job " + job.Name + " status: " + job.JobStatus.ToString() + " count " + count.ToString() + " jobs count: " + jobs.Count().ToString());

                    // Completed or Printed is tested first, so a job that also carries an error
                    // flag still counts as done; clearing the working flag ends the loop only
                    // after the rest of this pass is visited.
                    if ((job.JobStatus & PrintJobStatus.Completed) == PrintJobStatus.Completed || (job.JobStatus & PrintJobStatus.Printed) == PrintJobStatus.Printed)
                    {
                        working = false;
                    }
                    else if ((job.JobStatus & PrintJobStatus.Printing) == PrintJobStatus.Printing)
                    {
                        count++;
                    }
                    else if ((job.JobStatus & PrintJobStatus.Retained) == PrintJobStatus.Retained)
                    {
                        count++;
                    }
                    else if (job.JobStatus == PrintJobStatus.None)
                    {
                        count++;
                    }
                    else if ((job.JobStatus & PrintJobStatus.UserIntervention) == PrintJobStatus.UserIntervention)
                    {
                        // The first job found needing intervention, out of paper, offline, in
                        // error, deleting or blocked ends the method with that status, in this
                        // order of checks.
                        return UserIntervention;
                    }
                    else if ((job.JobStatus & PrintJobStatus.PaperOut) == PrintJobStatus.PaperOut)
                    {
                        return PaperOut;
                    }
                    else if ((job.JobStatus & PrintJobStatus.Offline) == PrintJobStatus.Offline)
                    {
                        return Offline;
                    }
                    else if ((job.JobStatus & PrintJobStatus.Error) == PrintJobStatus.Error)
                    {
                        return Error;
                    }
                    else if ((job.JobStatus & PrintJobStatus.Deleted) == PrintJobStatus.Deleted || (job.JobStatus & PrintJobStatus.Deleting) == PrintJobStatus.Deleting)
                    {
                        return Delete;
                    }
                    else if ((job.JobStatus & PrintJobStatus.Blocked) == PrintJobStatus.Blocked)
                    {
                        return Blocked;
                    }
                    else
                    {
                        // Other flag mixes, such as spooling alone, count as still pending.
                        count++;
                    }
                }
            }
            // The count is only tested between passes, so with four pending jobs it goes 0, 4 …
            // 28, 32 before the loop stops.
            return Success;
        }
    }
}

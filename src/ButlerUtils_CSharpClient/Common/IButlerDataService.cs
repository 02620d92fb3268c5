/*
 * Contract for talking to the job service: connecting, fetching unexecuted jobs, updating jobs and
 * butler status, and configuring.
 */
using System;
using System.Collections.Generic;

namespace PriroRia.Services
{
    public interface IButlerDataService
    {
        IEnumerable<PriroRia.Data.IJob> GetNotExecutedJobs();

        void UpdateJob(PriroRia.Data.IJob job);

        System.Guid? Connect();

        void UpdateButlerStatus(PriroRia.Data.IButlerStatus status = null);

        void Configure();
    }
}

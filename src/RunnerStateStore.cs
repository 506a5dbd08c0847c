/*
 * Keeps a runner request's state in a JSON file that other processes may also use. Write only
 * queues a copy in memory, and the next Read decides whether that copy goes to disk. Read holds an
 * in-process lock and also a sibling ".lock" file, loads and checks the current file, and may
 * overwrite it with the queued copy. The new state is written to a temporary file and then swapped
 * into place.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using UnityEngine;
using Utils;

namespace TFWROracleRunner
{
    /// <summary>
    /// DataContractJsonSerializer writes these as their integer values, so reordering the members
    /// changes what existing files mean.
    /// </summary>
    public enum RunnerRequestStatus
    {
        Idle,
        Requested,
        Running,
        StopRequested,
        Done,
        Failed,
        Superseded
    }

    /// <summary>
    /// Reading throws if any IsRequired member is absent; the nullable timestamps and timeout are
    /// left out of the file when null.
    /// </summary>
    [DataContract(Name = "OracleRunnerStateFile")]
    public sealed class OracleRunnerStateFile
    {
        [DataMember(Name = "request_id", IsRequired = true, Order = 0)]
        public long RequestId { get; set; }

        [DataMember(Name = "status", IsRequired = true, Order = 1)]
        public RunnerRequestStatus Status { get; set; }

        [DataMember(Name = "target_script", IsRequired = true, Order = 2)]
        public string TargetScript { get; set; } = "";

        [DataMember(Name = "timeout_seconds", EmitDefaultValue = false, Order = 3)]
        public double? TimeoutSeconds { get; set; }

        [DataMember(Name = "started_at", EmitDefaultValue = false, Order = 4)]
        public double? StartedAt { get; set; }

        [DataMember(Name = "finished_at", EmitDefaultValue = false, Order = 5)]
        public double? FinishedAt { get; set; }

        [DataMember(Name = "last_error", IsRequired = true, Order = 6)]
        public string LastError { get; set; } = "";
    }

    public sealed class RunnerStateStore
    {
        private readonly string stateFilePath;
        /// <summary>
        /// Holds the state from the last Write until the next Read persists or drops it; null when
        /// nothing is queued.
        /// </summary>
        private OracleRunnerStateFile pendingState;
        /// <summary>
        /// Serializes Read and Write inside this process; the ".lock" file guards against other
        /// processes.
        /// </summary>
        private readonly object gate = new object();

        public RunnerStateStore(string stateFilePath)
        {
            this.stateFilePath = stateFilePath;
        }

        public string StateFilePath => this.stateFilePath;

        public OracleRunnerStateFile Read()
        {
            lock (this.gate)
            {
                string directory = Path.GetDirectoryName(this.stateFilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // FileMode.CreateNew throws IOException if the lock file already exists, so a
                // concurrent holder makes this Read fail rather than wait.
                string lockPath = this.stateFilePath + ".lock";
                using (FileStream lockStream = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    try
                    {
                        OracleRunnerStateFile current = this.ReadCurrent();
                        // Persists the queued state if no file exists, or if the IDs match and
                        // either the queued state is not Running or the file is still Requested or
                        // Running. Example: queued Running for request 5 over a file saying Done
                        // for request 5 is dropped, and Done is returned. A queued state for
                        // request 6 over request 5 is also dropped.
                        if (this.pendingState != null
                            && (current == null
                                || (current.RequestId == this.pendingState.RequestId
                                    && (this.pendingState.Status != RunnerRequestStatus.Running
                                        || current.Status == RunnerRequestStatus.Requested
                                        || current.Status == RunnerRequestStatus.Running))))
                        {
                            this.WriteCurrent(this.pendingState);
                            current = this.pendingState;
                        }
                        // Cleared even when rejected, so a stale queued state is never retried.
                        this.pendingState = null;
                        return current;
                    }
                    finally
                    {
                        lockStream.Dispose();
                        // Deleting the file releases the cross-process lock.
                        File.Delete(lockPath);
                    }
                }
            }
        }

        public void Write(OracleRunnerStateFile state)
        {
            lock (this.gate)
            {
            // Copied so that later changes to the caller's object cannot alter what gets
            // persisted.
            this.pendingState = new OracleRunnerStateFile
            {
                RequestId = state.RequestId,
                Status = state.Status,
                TargetScript = state.TargetScript,
                TimeoutSeconds = state.TimeoutSeconds,
                StartedAt = state.StartedAt,
                FinishedAt = state.FinishedAt,
                LastError = state.LastError
            };
            }
        }

        private OracleRunnerStateFile ReadCurrent()
        {
            try
            {
                // A missing file yields null through the catch; parse and validation errors
                // propagate to Read.
                using (FileStream stream = new FileStream(
                    this.stateFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
            OracleRunnerStateFile value = new DataContractJsonSerializer(typeof(OracleRunnerStateFile))
                .ReadObject(stream) as OracleRunnerStateFile
                ?? throw new SerializationException("状态文件必须是 JSON 对象。");
                    // Rejects a negative request_id, or a timeout that is NaN, infinite or
                    // negative.
                    if (value.RequestId < 0
                        || (value.TimeoutSeconds.HasValue
                            && (double.IsNaN(value.TimeoutSeconds.Value)
                                || double.IsInfinity(value.TimeoutSeconds.Value)
                                || value.TimeoutSeconds.Value < 0)))
                    {
                        throw new SerializationException("request_id 和 timeout_seconds 必须是非负有限数值。");
                    }
                    return value;
                }
            }
            catch (FileNotFoundException) { return null; }
        }

        private void WriteCurrent(OracleRunnerStateFile state)
        {
            // The GUID gives a unique temporary name. The finally block deletes this temporary
            // file, which is already gone after a successful Replace or Move.
            string temporaryPath = string.Format("{0}.{1:N}.tmp", this.stateFilePath, Guid.NewGuid());
            try
            {
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new DataContractJsonSerializer(typeof(OracleRunnerStateFile)).WriteObject(stream, state);
                }
                // File.Replace needs an existing destination, so the first write uses File.Move
                // instead.
                if (File.Exists(this.stateFilePath))
                {
                    File.Replace(temporaryPath, this.stateFilePath, null, true);
                }
                else
                {
                    File.Move(temporaryPath, this.stateFilePath);
                }
            }
            finally { File.Delete(temporaryPath); }
        }
    }
}

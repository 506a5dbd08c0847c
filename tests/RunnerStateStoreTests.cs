/*
 * Exercises RunnerStateStore against a real state file in a fresh temporary folder, which Dispose
 * deletes. Read creates the state directory and returns null when there is no file. Write only
 * holds a copy of the state, and the next Read merges that copy with the file. Read refuses to run
 * while a sibling ".lock" file exists. Status numbers are 1 Requested, 2 Running, 3 StopRequested
 * and 4 Done.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Xunit;

namespace TFWROracleRunner.Tests
{
    public sealed class RunnerStateStoreTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own GUID folder, and the state file sits one subfolder below
        /// it, so Read must create that subfolder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string statePath;
        private readonly RunnerStateStore store;

        public RunnerStateStoreTests()
        {
            this.statePath = Path.Combine(this.folder, "state", "state.json");
            this.store = new RunnerStateStore(this.statePath);
        }

        public void Dispose()
        {
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        private static OracleRunnerStateFile State(long requestId, RunnerRequestStatus status)
        {
            return new OracleRunnerStateFile { RequestId = requestId, Status = status, TargetScript = "main" };
        }

        /// <summary>
        /// Matches the exact text Write produces, so tests can compare the whole file; null
        /// optional fields such as timeout_seconds are left out.
        /// </summary>
        private static string Json(int requestId, int status)
        {
            return "{\"request_id\":" + requestId + ",\"status\":" + status + ",\"target_script\":\"main\",\"last_error\":\"\"}";
        }

        /// <summary>
        /// Writes straight to disk, bypassing the store, to model a change made outside it.
        /// </summary>
        private void Put(string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.statePath));
            File.WriteAllText(this.statePath, json);
        }

        [Fact]
        public void ReadGivesNullWithoutFileThenTheFileValues()
        {
            Assert.Null(this.store.Read());
            Assert.True(Directory.Exists(Path.GetDirectoryName(this.statePath)));

            this.Put("{\"request_id\":3,\"status\":4,\"target_script\":\"main\",\"timeout_seconds\":2.5,\"started_at\":1,\"last_error\":\"x\"}");
            OracleRunnerStateFile state = this.store.Read();
            Assert.Equal(
                (3L, RunnerRequestStatus.Done, "main", (double?)2.5, (double?)1, (double?)null, "x"),
                (state.RequestId, state.Status, state.TargetScript, state.TimeoutSeconds, state.StartedAt, state.FinishedAt, state.LastError));
        }

        [Fact]
        public void WriteLandsOnTheNextReadAndReplacesTheFile()
        {
            this.store.Write(State(3, RunnerRequestStatus.Requested));
            Assert.Equal(RunnerRequestStatus.Requested, this.store.Read().Status);
            // The file changes only when Read applies the held Write.
            Assert.Equal(Json(3, 1), File.ReadAllText(this.statePath));

            this.store.Write(State(3, RunnerRequestStatus.Running));
            this.store.Read();
            Assert.Equal(Json(3, 2), File.ReadAllText(this.statePath));
            // One file remains, so replacing the state leaves no temporary or lock file beside it.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(this.statePath)));
        }

        [Fact]
        public void HeldChangeKeepsWhatCameFromOutside()
        {
            this.Put(Json(3, 3));
            this.store.Write(State(4, RunnerRequestStatus.Done));
            // The held change for request 4 is dropped because the file holds request 3; once the
            // file is deleted, that held change does not recreate it.
            Assert.Equal(3, this.store.Read().RequestId);
            File.Delete(this.statePath);
            Assert.Null(this.store.Read());

            this.Put(Json(3, 3));
            this.store.Write(State(3, RunnerRequestStatus.Running));
            // A StopRequested from outside beats the held Running, but a later held Done still
            // replaces it.
            Assert.Equal(RunnerRequestStatus.StopRequested, this.store.Read().Status);
            this.store.Write(State(3, RunnerRequestStatus.Done));
            this.store.Read();
            Assert.Contains("\"status\":4", File.ReadAllText(this.statePath));
        }

        [Fact]
        public void SecondReaderIsRefusedWhileTheLockFileExists()
        {
            this.store.Read();
            Assert.False(File.Exists(this.statePath + ".lock"));

            File.WriteAllText(this.statePath + ".lock", "");
            // The refused Read leaves the existing lock file untouched.
            Assert.Throws<IOException>(() => this.store.Read());
            Assert.True(File.Exists(this.statePath + ".lock"));
        }

        [Theory]
        [InlineData("{\"request_id\":-1,\"status\":1,\"target_script\":\"main\",\"last_error\":\"\"}")]
        [InlineData("{\"request_id\":3,\"status\":1,\"target_script\":\"main\",\"timeout_seconds\":-1,\"last_error\":\"\"}")]
        [InlineData("null")]
        [InlineData("{\"request_id\":3,\"status\":1,\"last_error\":\"\"}")]
        public void ReadRefusesBadFilesAndFreesTheLock(string json)
        {
            this.Put(json);
            // A negative request id, a negative timeout, a JSON null or a missing target_script
            // each fail, and the lock is still released.
            Assert.Throws<SerializationException>(() => this.store.Read());
            Assert.False(File.Exists(this.statePath + ".lock"));
        }

        [Fact]
        public void WriteKeepsACopyAndTheNewestWins()
        {
            OracleRunnerStateFile state = State(3, RunnerRequestStatus.Requested);
            this.store.Write(State(3, RunnerRequestStatus.Running));
            // This later Write replaces the held Running, and changing the object afterwards has
            // no effect, so the file shows Requested with an empty error.
            this.store.Write(state);
            state.LastError = "changed after Write";
            this.store.Read();
            Assert.Equal(Json(3, 1), File.ReadAllText(this.statePath));
        }
    }
}

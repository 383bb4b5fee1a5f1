using System;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// A process to launch, sent through the elevated-launch pipe and answered with its exit code.
    /// </summary>
    [Serializable]
    public class RzProcess
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public bool RunElevated { get; set; }
        public int Id { get; set; }
        public int ExitCode { get; set; }

        public override string ToString()
        {
            return string.Format("FileName: {0}; Arguments: {1}; WorkingDirectory: {2}; RunElevated: {3}; Id: {4}; ExitCode: {5}",
                FileName, Arguments, WorkingDirectory, RunElevated, Id, ExitCode);
        }
    }
}

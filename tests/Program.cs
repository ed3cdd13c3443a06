using System;

namespace Myelination.Tests
{
	/// <summary>
	/// Runs this assembly's tests in its own domain, so that the options file is
	/// Myelination.Tests.ini beside this exe and the case folders are read from its folder.
	/// Extra arguments (such as -run:NAME) go to the runner.
	/// </summary>
	public class Program
	{
		[STAThread]
		public static int Main(string[] Args)
		{
			string[] RunnerArgs = new string[Args.Length+3];
			RunnerArgs[0] = typeof(Program).Assembly.Location;
			RunnerArgs[1] = "-domain:None";
			RunnerArgs[2] = "-noshadow";
			Array.Copy(Args, 0, RunnerArgs, 3, Args.Length);
			return NUnit.ConsoleRunner.Runner.Main(RunnerArgs);
		}
	}
}

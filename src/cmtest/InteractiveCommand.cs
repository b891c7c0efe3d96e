/*
 * Base runner for interactive commands: a subclass supplies the command line, and Execute or
 * ExecuteWithExpectedError pass it, the working directory and the prepared answers to CmdRunner.
 */
using NUnit.Framework;

namespace cmtest
{
	public abstract class InteractiveCommand
	{
		const string PERSISTENT_INPUT_FORMAT = "@PERSISTENT_INPUT={0}";

		protected abstract string GetCommand(string server);

		public string Execute(string[] inputs, string workingDir, string wkServername, bool bAlwaysUseSameInput)
		{
			return Codice.Test.CmdRunner.ExecuteInteractiveShellCommand(GetCommand(wkServername), workingDir, GetInputs(inputs, bAlwaysUseSameInput));
		}
		
		public string ExecuteWithExpectedError(string[] inputs, string workingDir, string wkServername, bool bAlwaysUseSameInput)
		{
			return Codice.Test.CmdRunner.ExecuteInteractiveShellCommandExpectError(GetCommand(wkServername), workingDir, GetInputs(inputs, bAlwaysUseSameInput));
		}

		string[] GetInputs(string[] inputs, bool bAlwaysUseSameInput)
		{
			if(!bAlwaysUseSameInput)
				return inputs;

			// Reusing one answer needs exactly one input; ["y"] becomes ["@PERSISTENT_INPUT=y"],
			// written into the caller's own array.
			Assert.AreEqual(1, inputs.Length, "Only one input is allowed to use always the same input");

			inputs[0] = string.Format(PERSISTENT_INPUT_FORMAT, inputs[0]);
			return inputs;
		}
	}
}

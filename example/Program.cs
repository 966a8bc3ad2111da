/*
 * Builds a one-position rule whose master position has a condition, an execution and an
 * after-execution method, each carrying RMParameter XML with a "step" value, and lets
 * BaseRMHost.GetMethods return those methods and their parsed parameter sets. A BaseRMWrapper with
 * console handlers on its phase events then runs Initialize, CheckCondition, ExecuteProcess and
 * CheckResult in that order, each fed the matching set as XML. The program then prints each
 * phase's process_state and the position's message.
 */
using System;
using TORLATIX.ValvaRia.RM;
using TORLATIX.ValvaRia.RM.Database.RuleMachineService;

/// <summary>
/// Plays the rule machine host for one position of a rule: looks up its three methods, then runs
/// a step through its phases with their parameter sets.
/// </summary>
class Program
{
    static RMMethod Method(RMMethodType type, string step)
    {
        var parameter = new RMParameter();
        parameter.SetValue("step", step);
        return new RMMethod { MethodType = type, MethodParameter = parameter.ToXml() };
    }

    static void Main()
    {
        // Must be set before GetMethods, which joins the library file name to this directory.
        TORLATIX.Core.Core.Application.Directory = AppDomain.CurrentDomain.BaseDirectory;
        string id = BaseRMHost.POS_MASTER_DEFAULT;
        var rule = new Rule
        {
            RulePositions = new[]
            {
                new RulePosition
                {
                    // The Result's Message entry is what GetMessageFromRule returns at the end.
                    PositionDefinition = new PositionDefinition
                    {
                        ID = id,
                        RMMethods = new[] { Method(RMMethodType.PreConditionExec, "check"), Method(RMMethodType.Exec, "run"), Method(RMMethodType.AfterExec, "verify") }
                    },
                    Result = new PositionResult { Entry = new[] { new RMParameterEntry { EntryName = "Message", EntryValue = "Master loaded." } } }
                }
            }
        };

        RMMethod methodCond, methodExec, methodResult;
        RMParameter paramsCond, paramsExec, paramsResult;
        // A method type the position lacks comes back as null with a null parameter set, so the
        // loop below relies on all three types being defined above.
        BaseRMHost.GetMethods(rule, id, out methodCond, out methodExec, out methodResult, out paramsCond, out paramsExec, out paramsResult);
        foreach (RMMethod method in new[] { methodCond, methodExec, methodResult })
            Console.WriteLine(method.MethodType + ": " + method.LibraryName);

        var wrapper = new BaseRMWrapper(null);
        wrapper.ConditionChecked += (sender, message) => Console.WriteLine("ConditionChecked:\n" + message);
        wrapper.ProcessExecuted += (sender, message) => Console.WriteLine("ProcessExecuted:\n" + message);
        wrapper.ResultChecked += (sender, message) => Console.WriteLine("ResultChecked:\n" + message);
        wrapper.Failed += (sender, message, ex) => Console.WriteLine("Failed: " + ex.Message);

        wrapper.Initialize();
        wrapper.CheckCondition(paramsCond.ToXml());
        wrapper.ExecuteProcess(paramsExec.ToXml());
        wrapper.CheckResult(paramsResult.ToXml());

        Console.WriteLine("condition: " + wrapper.ConditionCheckParameter.GetValue("process_state"));
        Console.WriteLine("execution: " + wrapper.ExecutionParameter.GetValue("process_state"));
        Console.WriteLine("result: " + wrapper.ResultCheckParameter.GetValue("process_state"));
        Console.WriteLine("Message: " + BaseRMHost.GetMessageFromRule(rule, id));
    }
}

/*
 * Defines command objects that each serialize to one CMD XML element. The base class holds the
 * fields and GetXmlElement emits them. Each subclass only fixes the constructor arguments for a
 * single command.
 */
using System;
using System.Xml.Linq;

namespace Intel.Cysafen.Dppa.Client
{
    #region Type definition of IPF/TAT Action

    internal class TatAction
    {
        String ComponentName;
        String Command;
        String[] Nodes;
        String CommandName;
        Object Value;

        /// <summary>
        /// Protected, so only subclasses create actions. The nodes array must not be null because
        /// GetXmlElement reads its length.
        /// </summary>
        protected TatAction(String componentName, String command, String[] nodes, String commandName, Object value)
        {
            this.ComponentName = componentName;
            this.Command = command;
            this.Nodes = nodes;
            this.CommandName = commandName;
            this.Value = value;
        }

        internal XElement GetXmlElement()
        {
            XElement cmd = new XElement("CMD");
            cmd.Add(new XElement("ComponentName", this.ComponentName));
            cmd.Add(new XElement("Command", this.Command));
            // NodeCount comes before one NodeArg per node, so the count matches the NodeArg
            // elements that follow.
            cmd.Add(new XElement("NodeCount", this.Nodes.Length));
            for (Int32 index = 0; index < this.Nodes.Length; index++)
            {
                cmd.Add(new XElement("NodeArg", this.Nodes[index]));
            }
            cmd.Add(new XElement("CommandName", this.CommandName));
            // A Value element is emitted only for a non-null value. A null component or command
            // name still yields an empty element, since LINQ to XML ignores null content.
            if (null != this.Value)
            {
                cmd.Add(new XElement("Value", this.Value));
            }

            return cmd;
        }
    }

    internal class StartLog : TatAction
    {
        /// <summary>
        /// Passing 0 rather than null means a Value of 0 is still written.
        /// </summary>
        internal StartLog() : base(null, "StartLog", new String[] { }, null, 0)
        { }
    }

    internal class StopLog : TatAction
    {
        internal StopLog() : base(null, "StopLog", new String[] { }, null, 0)
        { }
    }

    internal class Delay : TatAction
    {
        internal Int32 Millisecond { get; set; }
        /// <summary>
        /// Delay(500) serializes as an empty ComponentName and CommandName, Command "Delay",
        /// NodeCount 0 and Value 500.
        /// </summary>
        internal Delay(Int32 millisecond)
            : base(null, "Delay", new String[] { }, null, millisecond)
        {
            this.Millisecond = millisecond;
        }
    }

    internal class StartTdpWorkload : TatAction
    {
        /// <summary>
        /// The value text is exactly "Turbo ON" or "Turbo Off", casing included.
        /// </summary>
        internal StartTdpWorkload(Boolean turbo)
            : base("CPU Component", "StartWorkLoad", new String[] { "CPU Power" }, "TDPWorkload", turbo ? "Turbo ON" : "Turbo Off")
        { }
    }

    internal class StopTdpWorkload : TatAction
    {
        internal StopTdpWorkload()
            : base("CPU Component", "StopWorkLoad", new String[] { "CPU Power" }, "TDPWorkload", null)
        { }
    }

    internal class SetMsrPl1 : TatAction
    {
        /// <summary>
        /// Formats with at least one integer digit and three decimals, so 15 becomes "15.000" and
        /// 0.5 becomes "0.500".
        /// </summary>
        internal SetMsrPl1(Double value)
            : base("CPU Component", "SetControl", new String[] { "Package" }, "MSR Package Power Limit-1 Power", value.ToString("#0.000"))
        { }
    }

    internal class SetMmioPl1 : TatAction
    {
        internal SetMmioPl1(Double value)
            : base("CPU Component", "SetControl", new String[] { "Package" }, "MMIO Package Power Limit-1 Power", value.ToString("#0.000"))
        { }
    }

    internal class ResetMsrPl1 : TatAction
    {
        /// <summary>
        /// Reset commands pass no value, so their CMD element has no Value child.
        /// </summary>
        internal ResetMsrPl1()
            : base("CPU Component", "ResetControl", new String[] { "Package" }, "MSR Package Power Limit-1 Power", null)
        { }
    }

    internal class ResetMmioPl1 : TatAction
    {
        internal ResetMmioPl1()
            : base("CPU Component", "ResetControl", new String[] { "Package" }, "MMIO Package Power Limit-1 Power", null)
        { }
    }

    #endregion
}

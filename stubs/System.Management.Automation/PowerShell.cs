// Stand-in for Windows PowerShell 5.1 (System.Management.Automation) hosting the Exchange Management
// Shell: the hosting types XmonAgentRegister calls. The shell's commands are in ExchangeShell.cs.
namespace System.Management.Automation
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Management.Automation.Runspaces;

    /// <summary>A terminating error: an unknown command, a parameter that cannot be bound, a missing object.</summary>
    public class RuntimeException : SystemException
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public abstract class PSMemberInfo
    {
        public string Name { get; protected set; }
        public abstract object Value { get; set; }
    }

    public abstract class PSPropertyInfo : PSMemberInfo
    {
    }

    public class PSNoteProperty : PSPropertyInfo
    {
        public PSNoteProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public override object Value { get; set; }
    }

    public abstract class PSMemberInfoCollection<T> where T : PSMemberInfo
    {
        /// <summary>The member of that name (case-insensitive), or null.</summary>
        public abstract T this[string name] { get; }
    }

    internal sealed class PSPropertyList<T> : PSMemberInfoCollection<T> where T : PSMemberInfo
    {
        private readonly List<PSNoteProperty> m_cProperties;

        internal PSPropertyList(List<PSNoteProperty> cProperties)
        {
            m_cProperties = cProperties;
        }

        public override T this[string name] => m_cProperties.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) as T;
    }

    /// <summary>An object in a pipeline: a set of named properties.</summary>
    public class PSObject
    {
        private readonly List<PSNoteProperty> m_cProperties = new List<PSNoteProperty>();

        /// <summary>
        /// Members and Properties here list only the note properties set through Add, unlike
        /// PowerShell, where they also hold the wrapped object's adapted properties and, for
        /// Members, its methods.
        /// </summary>
        public PSMemberInfoCollection<PSMemberInfo> Members => new PSPropertyList<PSMemberInfo>(m_cProperties);
        public PSMemberInfoCollection<PSPropertyInfo> Properties => new PSPropertyList<PSPropertyInfo>(m_cProperties);

        internal PSObject Add(string sName, object oValue)
        {
            m_cProperties.RemoveAll(p => string.Equals(p.Name, sName, StringComparison.OrdinalIgnoreCase));
            m_cProperties.Add(new PSNoteProperty(sName, oValue));
            return this;
        }
    }

    public class PSSnapInInfo
    {
        internal PSSnapInInfo(string sName)
        {
            Name = sName;
        }

        public string Name { get; }
        public bool LogPipelineExecutionDetails { get; set; }
    }

    /// <summary>Runs one-line scripts in a runspace; disposing it closes the runspace, as in PowerShell.</summary>
    public class RunspaceInvoke : IDisposable
    {
        private readonly Runspace m_cRunspace;

        public RunspaceInvoke(Runspace runspace)
        {
            m_cRunspace = runspace;
        }

        public Collection<PSObject> Invoke(string script)
        {
            using (Pipeline cPipeline = m_cRunspace.CreatePipeline())
            {
                cPipeline.Commands.AddScript(script);
                return cPipeline.Invoke();
            }
        }

        public void Dispose()
        {
            m_cRunspace.Close();
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public class PSSnapInException : RuntimeException
    {
        public PSSnapInException(string message) : base(message)
        {
        }
    }

    public class RunspaceConfiguration
    {
        internal readonly List<PSSnapInInfo> m_cSnapIns = new List<PSSnapInInfo>();

        private RunspaceConfiguration()
        {
        }

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        /// <summary>Only the Exchange Management Shell snap-ins are installed on this stand-in computer.</summary>
        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (name != "Microsoft.Exchange.Management.PowerShell.E2010" && name != "Microsoft.Exchange.Management.PowerShell.Admin")
            {
                throw new RuntimeException($"The Windows PowerShell snap-in '{name}' is not installed on this computer.");
            }
            PSSnapInInfo cInfo = new PSSnapInInfo(name);
            m_cSnapIns.Add(cInfo);
            return cInfo;
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace(false);
        }

        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace(runspaceConfiguration.m_cSnapIns.Count > 0);
        }
    }

    public class Runspace
    {
        /// <summary>The Exchange commands are loaded: by a snap-in, or imported from a remote session.</summary>
        internal bool m_bExchange;
        /// <summary>Imported from a remote session: their errors, even terminating ones, come back as non-terminating.</summary>
        internal bool m_bRemote;
        internal bool m_bOpen;
        internal readonly Dictionary<string, object> m_cVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Runspace(bool bExchange)
        {
            m_bExchange = bExchange;
        }

        /// <summary>
        /// Open only sets the flag in this stub, so a runspace may be opened twice or reopened
        /// after Close; PowerShell throws InvalidRunspaceStateException in both cases.
        /// </summary>
        public void Open()
        {
            m_bOpen = true;
        }

        public void Close()
        {
            m_bOpen = false;
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace m_cRunspace;
        private readonly Collection<object> m_cErrors = new Collection<object>();
        private bool m_bDisposed;

        internal Pipeline(Runspace cRunspace)
        {
            m_cRunspace = cRunspace;
            Error = new PipelineReader<object>(m_cErrors);
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        /// <summary>The non-terminating errors of the last Invoke.</summary>
        public PipelineReader<object> Error { get; }

        /// <summary>Runs the commands in order, each one's output being the next one's input.</summary>
        public Collection<PSObject> Invoke()
        {
            if (m_bDisposed)
            {
                throw new ObjectDisposedException(nameof(Pipeline));
            }
            if (!m_cRunspace.m_bOpen)
            {
                // PowerShell throws InvalidRunspaceStateException here, which is not a
                // RuntimeException, so a catch for RuntimeException gets this stub's error but not
                // PowerShell's.
                throw new RuntimeException("The runspace state is not valid for this operation: the runspace is not open.");
            }
            if (Commands.Count == 0)
            {
                throw new RuntimeException("The pipeline does not contain a command.");
            }
            // This stub lets a pipeline be invoked again, clearing its error list each time; in
            // PowerShell a second Invoke of the same pipeline throws
            // InvalidPipelineStateException.
            m_cErrors.Clear();
            return ExchangeShell.Run(m_cRunspace, Commands, m_cErrors);
        }

        public void Dispose()
        {
            m_bDisposed = true;
        }
    }

    public class PipelineReader<T>
    {
        private readonly Collection<T> m_cItems;

        internal PipelineReader(Collection<T> cItems)
        {
            m_cItems = cItems;
        }

        public Collection<T> ReadToEnd()
        {
            Collection<T> cRead = new Collection<T>(new List<T>(m_cItems));
            m_cItems.Clear();
            return cRead;
        }
    }

    public class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }
    }

    public class Command
    {
        public Command(string command) : this(command, false)
        {
        }

        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }
        public bool IsScript { get; }
        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value));
        }
    }

    public class CommandParameter
    {
        /// <summary>A switch parameter.</summary>
        public CommandParameter(string name) : this(name, true)
        {
        }

        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        /// <summary>
        /// A CommandParameter built from a name alone has the value true in this stub, whereas
        /// PowerShell leaves it null.
        /// </summary>
        public object Value { get; }
    }
}

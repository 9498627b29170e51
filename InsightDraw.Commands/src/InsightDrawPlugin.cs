/*
 * Registers the plug-in with Rhino and exposes the instance through Instance; loading only reports
 * success.
 */
using Rhino;
using Rhino.Commands;
using InsightDraw.Core;

namespace InsightDraw.Commands
{
  public class InsightDrawPlugin : Rhino.PlugIns.PlugIn
  {
    public static InsightDrawPlugin Instance { get; private set; }

    public InsightDrawPlugin()
    {
      Instance = this;
    }

    protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
    {
      return Rhino.PlugIns.LoadReturnCode.Success;
    }
  }
}

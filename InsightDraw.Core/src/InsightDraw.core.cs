using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace InsightDraw.Core
{
    /// <summary>Inline numeric input for per-corner radius editing.</summary>
    public static class NumericInputOverlay
    {
        /// <summary>Prompts for a radius. Returns false if no number was entered (keep current value).</summary>
        public static bool TryCapture(string prompt, double currentValue, double lowerLimit, out double value)
        {
            var gn = new GetNumber();
            gn.SetCommandPrompt(prompt);
            gn.SetDefaultNumber(currentValue);
            // The false flag lets the lower limit itself be entered.
            gn.SetLowerLimit(lowerLimit, false);
            if (gn.Get() == GetResult.Number)
            {
                value = gn.Number();
                return true;
            }
            // On cancel or any non-number result the caller gets its current value back unchanged.
            value = currentValue;
            return false;
        }
    }

    /// <summary>Base class for Insight Draw widgets.</summary>
    public abstract class WidgetBase : Command
    {
        protected InsightConduit Conduit { get; private set; }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A fresh conduit per run, so drawables never carry over from a previous command.
            Conduit = new InsightConduit();
            Conduit.Enabled = true;
            OnSetup(doc);
            Result result = RunWidget(doc, mode);
            // Runs only if RunWidget returns; an exception would leave the conduit enabled.
            Cleanup(doc);
            return result;
        }

        /// <summary>Perform widget-specific setup.</summary>
        protected virtual void OnSetup(RhinoDoc doc) { }

        /// <summary>Run the widget logic.</summary>
        protected abstract Result RunWidget(RhinoDoc doc, RunMode mode);

        /// <summary>Perform widget-specific cleanup.</summary>
        protected virtual void OnCleanup(RhinoDoc doc) { }

        private void Cleanup(RhinoDoc doc)
        {
            Conduit.Enabled = false;
            Conduit.ClearDrawables();
            OnCleanup(doc);
            // Redraw so the cleared overlay disappears from every view.
            doc.Views.Redraw();
        }
    }
}

/*
 * Holds the application's preferences as observable values with defaults, plus two observable
 * string lists, behind one shared instance. Each reactive setting starts from the value given to
 * its constructor. The constructor then calls ResetDefault, which at present only sets AutoStart.
 * Save is a delegate that other code assigns; it is excluded from serialization.
 */
using DortaRa.RxEx;
using System;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace DortaRa.TickeysMac
{
	public class Prefs
	{
		/// <summary>
		/// The process-wide instance is created once by the static initializer. The public
		/// constructor still allows separate, independent instances.
		/// </summary>
		public static Prefs Shared => _shared;

		private static readonly Prefs _shared = new Prefs();
        public Prefs()
        {
            // Field initializers have already run at this point, so ResetDefault overrides their
            // values. It only sets AutoStart, which already starts as true.
            this.ResetDefault();
        }


        private readonly RxProp<bool> _enabled = new RxProp<bool>(true);
        public RxProp<bool> Enabled => _enabled;

        private readonly RxProp<bool> _autoStart = new RxProp<bool>(true);
        public RxProp<bool> AutoStart => _autoStart;

		private readonly RxProp<float> _gain = new RxProp<float>(1f);
		public RxProp<float> Gain => _gain;

        private readonly RxProp<float> _pitch = new RxProp<float>(1f);
        public RxProp<float> Pitch => _pitch;

        /// <summary>
        /// Unlike the other settings, this one is created without an initial value argument.
        /// </summary>
        private readonly RxProp<string> _scheme = new RxProp<string>();
		public RxProp<string> Scheme => _scheme;

        private readonly RxProp<bool> _handleSim = new RxProp<bool>(true);
        public RxProp<bool> HandleSimulatedKeys => _handleSim;

        private readonly RxProp<bool> _handleModifier = new RxProp<bool>(false);
        public RxProp<bool> HandleModifierKeys => _handleModifier;

        private readonly RxProp<bool> _showStatus = new RxProp<bool>(true);
        public RxProp<bool> ShowStatusIcon => _showStatus;

        private readonly RxProp<bool> _autoPitch = new RxProp<bool>(false);
        public RxProp<bool> EnableAutoPitch => _autoPitch;

        /// <summary>
        /// A plain string rather than a reactive property, so changing it raises no notification.
        /// </summary>
        private string _skipVersion;
        public string SkipVersion { get => _skipVersion; set => _skipVersion = value; }

		private readonly RxList<string> _whiteList = new RxList<string>();
		public RxList<string> WhiteList => _whiteList;

		private readonly RxList<string> _blackList = new RxList<string>();
		public RxList<string> BlackList => _blackList;

		public void ResetDefault()
		{
			this.AutoStart.Value = true;
		}

        /// <summary>
        /// This stays null until assigned, so callers must check it before invoking. NonSerialized
        /// makes serializers that honor the attribute skip it.
        /// </summary>
        [NonSerialized]
        public Action Save;
    }
}

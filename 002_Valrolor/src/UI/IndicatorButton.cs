/*
 * Holds the state shared by the partial files: template part names, the parts found in
 * OnApplyTemplate, the storyboards and the elements they run on, the two shadow effects, and the
 * flag that lets refreshes run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Valrolor;
using Valrolor.Controls;

namespace Valrolor.UI
{
    /// <summary>
    /// Bouton avec anneau lumineux, clignotement, spot rotatif et chanfrein pour les boutons processus ou caméras.
    /// </summary>
    public partial class IndicatorButton : Button
    {
        private Storyboard blinkStoryboard;
        private Storyboard fireflyStoryboard;
        private Storyboard solidRotateStoryboard;

        private const string PART_Root = "PART_Root";
        private const string PART_Ring = "PART_Ring";
        private const string PART_RingOff = "PART_RingOff";
        private const string PART_Firefly = "PART_Firefly";
        private const string PART_SolidArc = "PART_SolidArc";
        /// <summary>
        /// These two parts are looked up without the PART_ prefix, so the template must use exactly
        /// these names.
        /// </summary>
        private const string PART_SpotLight = "SpotLight";
        private const string PART_SpotBlur = "SpotBlur";

        private Grid root;
        private FrameworkElement ringOn;
        private FrameworkElement ringOff;
        private FrameworkElement firefly;
        private Arc solidArc;
        private Ellipse spotLight;
        private Ellipse spotBlur;
        /// <summary>
        /// Rotation Begin and Stop use these elements. The Ensure methods set them and
        /// PrepareStoryboards clears them.
        /// </summary>
        private FrameworkElement fireflyStoryboardTarget;
        private FrameworkElement solidStoryboardTarget;
        private DropShadowEffect ringShadowEffect;
        private DropShadowEffect arcShadowEffect;
        private bool isTemplateApplied;
    }
}

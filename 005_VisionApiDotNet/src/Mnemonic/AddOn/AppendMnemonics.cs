/*
 * Derives output mnemonic paths from the input mnemonic paths of a package and adds them to the
 * shared mnemonic lists. Execute runs eight steps in a fixed order. The graphic, region-shape and
 * region-mask steps run for every package, and the others run only when packageType matches
 * exactly. Each step rewrites matching input paths into output paths with regular expressions and
 * skips any path already in OutputMnemonics. Several steps then re-sort OutputMnemonics by field
 * or calculation index. AddOutputMnemonic puts each new item into both Mnemonics and
 * OutputMnemonics.
 */
using static VisionApiDotNet.Mnemonic.MnemonicView;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace VisionApiDotNet.Mnemonic.AddOn
{
    internal class AppendMnemonics
    {
        /// <summary>
        /// Every new item goes into this collection, and OutputMnemonics gets the same instance.
        /// </summary>
        private readonly ObservableCollection<MnemonicItem> Mnemonics;
        /// <summary>
        /// Only read. The steps scan it for paths to convert.
        /// </summary>
        private readonly Collection<MnemonicItem> InputMnemonics;
        /// <summary>
        /// Searched for duplicates, appended to and re-sorted in place. It is the caller's
        /// collection, so the caller sees the changes.
        /// </summary>
        private readonly Collection<MnemonicItem> OutputMnemonics;

        // Graphic イメージの出力パスを追加しない管理パッケージ一覧
        readonly string[] excludeAddGraphic = new string[]
        {
            "Input.Graphic.GroupView"
        };

        public AppendMnemonics(ObservableCollection<MnemonicItem> mnemonics,
            Collection<MnemonicItem> inputMnemonics, Collection<MnemonicItem> outputMnemonics)
        {
            this.Mnemonics = mnemonics;
            this.InputMnemonics = inputMnemonics;
            this.OutputMnemonics = outputMnemonics;
        }

        /// <summary>
        /// Order matters: a sorting step only reorders what is in OutputMnemonics at that moment,
        /// so entries added by later steps are appended after the sorted ones, except that the
        /// CalcProgram step sorts last.
        /// </summary>
        public void Execute(string package, string packageType)
        {
            this.AddGraphicMnemonics();
            this.AddImageViewMnemonics(package, packageType);
            this.AddInputDataPackageMnemonics(package, packageType);
            this.AddDataHistoryPackageMnemonics(package, packageType);
            this.AddInputDataNonProcedualPackageMnemonics(package, packageType);
            this.AddRegionShapeAdjustmentMnemonics(package, packageType);
            this.AddRegionMaskMnemonics(package, packageType);
            this.AddCalcProgramPackageOutputMnemonics(package, packageType);
        }

        /// <summary>
        /// Adds three fixed output paths under the package name, for example "Pkg.Output.Composed"
        /// for package "Pkg".
        /// </summary>
        private void AddImageViewMnemonics(string package, string packageType)
        {
            if (!string.Equals(packageType, "ImageView", StringComparison.Ordinal))
            {
                return;
            }

            this.AddOutputMnemonic($"{package}.Output.background");
            this.AddOutputMnemonic($"{package}.Output.foreground");
            this.AddOutputMnemonic($"{package}.Output.Composed");
        }

        /// <summary>
        /// Example: "Pkg.Input.Graphic.Circle.Visible" becomes "Pkg.Output.Graphic.Circle". An
        /// input path already shaped like "X.Output.Graphic.Y" maps to itself and is added only if
        /// the output list lacks it.
        /// </summary>
        private void AddGraphicMnemonics()
        {
            var regexInput = new Regex(@"^(.+)\.Input\.Graphic\.(\w+)\.Visible$");
            var regexOutput = new Regex(@"^(.+)\.Output\.Graphic\.(\w+)$");
            foreach (var mnemonic in this.InputMnemonics)
            {
                if (excludeAddGraphic.Any(x => mnemonic.Path.Contains(x)))
                {
                    continue;
                }
                var matchInput = regexInput.Match(mnemonic.Path);
                var matchOutput = regexOutput.Match(mnemonic.Path);
                if (!matchInput.Success && !matchOutput.Success)
                {
                    continue;
                }

                var match = matchInput.Success ? matchInput : matchOutput;
                string graphicMnemonic = $"{match.Groups[1].Value}.Output.Graphic.{match.Groups[2].Value}";

                // Ordinal comparison, so paths differing only in case count as different.
                if (this.OutputMnemonics.Any(m => string.Equals(m.Path, graphicMnemonic, StringComparison.Ordinal)))
                {
                    continue;
                }
                this.AddOutputMnemonic(graphicMnemonic);
            }
        }

        /// <summary>
        /// Example: "Pkg.Input.Field[3].Type" adds "Pkg.Output.Field[3].Value". The $ anchor means
        /// only paths ending exactly in ".Type" match.
        /// </summary>
        private void AddInputDataPackageMnemonics(string package, string packageType)
        {
            if (!string.Equals(packageType, "InputDataIndustrial", StringComparison.Ordinal))
            {
                return;
            }

            var regex = new Regex(@"^(.+)\.Input\.Field\[(\d+)\]\.Type$");
            foreach (var mnemonic in this.InputMnemonics)
            {
                var match = regex.Match(mnemonic.Path);
                if (!match.Success)
                {
                    continue;
                }

                string addMnemonic = $"{match.Groups[1].Value}.Output.Field[{match.Groups[2].Value}].Value";
                if (this.OutputMnemonics.Any(m => string.Equals(m.Path, addMnemonic, StringComparison.Ordinal)))
                {
                    continue;
                }
                this.AddOutputMnemonic(addMnemonic);
            }

            var regexOutput = new Regex(@"^(.+)\.Output\.Field\[(\d+)\]\.");
            // Sort keys: paths containing "General" get 0, Field[n] outputs get n, and all others
            // get 1000. LINQ OrderBy is stable, so equal keys keep their previous order. For
            // example, Field[2], General, X, Field[0] becomes General, Field[0], Field[2], X.
            var sortedOutputMnemonics = this.OutputMnemonics.OrderBy(x =>
            {
                if (x.Path.Contains("General"))
                {
                    return 0;
                }
                var match = regexOutput.Match(x.Path);
                if (match.Success)
                {
                    return int.Parse(match.Groups[2].Value);
                }
                return 1000;
            }).ToArray();

            this.OutputMnemonics.Clear();
            foreach (var mnemonic in sortedOutputMnemonics)
            {
                this.OutputMnemonics.Add(mnemonic);
            }
        }

        /// <summary>
        /// Each matching Field[n].Enable input adds ten history outputs, Field[n].Prior[0].Value
        /// through Prior[9].Value, skipping any that already exist.
        /// </summary>
        private void AddDataHistoryPackageMnemonics(string package, string packageType)
        {
            if (!string.Equals(packageType, "DataHistory", StringComparison.Ordinal))
            {
                return;
            }

            // The pattern has no end anchor, so any text may follow ".Enable".
            var regex = new Regex(@"^(.+)\.Input\.Field\[(\d+)\]\.Enable");
            foreach (var mnemonic in this.InputMnemonics)
            {
                var match = regex.Match(mnemonic.Path);
                if (!match.Success)
                {
                    continue;
                }

                for (int i = 0; i < 10; i++)
                {
                    string addMnemonic = $"{match.Groups[1].Value}.Output.Field[{match.Groups[2].Value}].Prior[{i}].Value";
                    if (this.OutputMnemonics.Any(m => string.Equals(m.Path, addMnemonic, StringComparison.Ordinal)))
                    {
                        continue;
                    }
                    this.AddOutputMnemonic(addMnemonic);
                }
            }

            var regexOutput = new Regex(@"^(.+)\.Output\.Field\[(\d+)\]\.");
            var sortedOutputMnemonics = this.OutputMnemonics.OrderBy(x =>
            {
                if (x.Path.Contains("General"))
                {
                    return 0;
                }
                var match = regexOutput.Match(x.Path);
                if (match.Success)
                {
                    return int.Parse(match.Groups[2].Value);
                }
                return 1000;
            }).ToArray();

            this.OutputMnemonics.Clear();
            foreach (var mnemonic in sortedOutputMnemonics)
            {
                this.OutputMnemonics.Add(mnemonic);
            }
        }

        /// <summary>
        /// Group 2 carries the whole shape suffix into the output, so
        /// "Pkg.Input.Region.Shape.Center.X" becomes "Pkg.Output.Region.Shape.Center.X". Radius
        /// must be followed by a single digit, and Node may be followed by anything.
        /// </summary>
        private void AddRegionShapeAdjustmentMnemonics(string package, string packageType)
        {
            var regexInput = new Regex(@"^(.+)\.Input\.Region\.Shape\.(Center\.([XY]|Angle)|Angle|StartingAngle|EndAngle|Mask|Radius\d|Width|Height|Node.+)$");
            foreach (var mnemonic in this.InputMnemonics)
            {
                var match = regexInput.Match(mnemonic.Path);
                if (!match.Success)
                {
                    continue;
                }

                string addMnemonic = $"{match.Groups[1].Value}.Output.Region.Shape.{match.Groups[2].Value}";
                if (this.OutputMnemonics.Any(m => string.Equals(m.Path, addMnemonic, StringComparison.Ordinal)))
                {
                    continue;
                }
                this.AddOutputMnemonic(addMnemonic);
}
        }

        /// <summary>
        /// Group 2 needs at least one character after "Mask", so "Pkg.Input.Region.MaskInvert"
        /// becomes "Pkg.Output.Region.MaskInvert", while a bare ".Region.Mask" path is not matched
        /// here.
        /// </summary>
        private void AddRegionMaskMnemonics(string package, string packageType)
        {
            var regexInput = new Regex(@"^(.+)\.Input\.Region\.Mask(.+)$");
            foreach (var mnemonic in this.InputMnemonics)
            {
                var match = regexInput.Match(mnemonic.Path);
                if (!match.Success)
                {
                    continue;
                }

                string addMnemonic = $"{match.Groups[1].Value}.Output.Region.Mask{match.Groups[2].Value}";
                if (this.OutputMnemonics.Any(m => string.Equals(m.Path, addMnemonic, StringComparison.Ordinal)))
                {
                    continue;
                }
                this.AddOutputMnemonic(addMnemonic);
            }
        }

        /// <summary>
        /// Same conversion as the InputDataIndustrial step, but the pattern has no end anchor, so
        /// longer suffixes after ".Type" also match.
        /// </summary>
        private void AddInputDataNonProcedualPackageMnemonics(string package, string packageType)
        {
            if (!string.Equals(packageType, "InputDataNonProcedual", StringComparison.Ordinal))
            {
                return;
            }

            var regex = new Regex(@"^(.+)\.Input\.Field\[(\d+)\]\.Type");
            foreach (var mnemonic in this.InputMnemonics)
            {
                var match = regex.Match(mnemonic.Path);
                if (!match.Success)
                {
                    continue;
                }

                string addMnemonic = $"{match.Groups[1].Value}.Output.Field[{match.Groups[2].Value}].Value";
                if (this.OutputMnemonics.Any(m => string.Equals(m.Path, addMnemonic, StringComparison.Ordinal)))
                {
                    continue;
                }
                this.AddOutputMnemonic(addMnemonic);
            }

            var regexOutput = new Regex(@"^(.+)\.Output\.Field\[(\d+)\]\.");
            var sortedOutputMnemonics = this.OutputMnemonics.OrderBy(x =>
            {
                if (x.Path.Contains("General"))
                {
                    return 0;
                }
                var match = regexOutput.Match(x.Path);
                if (match.Success)
                {
                    return int.Parse(match.Groups[2].Value);
                }
                return 1000;
            }).ToArray();

            this.OutputMnemonics.Clear();
            foreach (var mnemonic in sortedOutputMnemonics)
            {
                this.OutputMnemonics.Add(mnemonic);
            }
        }

        /// <summary>
        /// Enable and Elements inputs for the same answer index n map to the same output path,
        /// "Pkg.Output.Calculation[n].Result[n]", so the duplicate check adds it only once.
        /// </summary>
        private void AddCalcProgramPackageOutputMnemonics(string package, string packageType)
        {
            if (!string.Equals(packageType, "CalcProgram", StringComparison.Ordinal))
            {
                return;
            }

            var regexEnable = new Regex(@"^(.+)\.Input\.Calculation.Answer\[(\d+)\]\.Enable");
            var regexCalculation = new Regex(@"^(.+)\.Input\.Calculation.Answer\[(\d+)\]\.Elements");
            foreach (var mnemonic in this.InputMnemonics)
            {
                var matchEnable = regexEnable.Match(mnemonic.Path);
                var matchCalculation = regexCalculation.Match(mnemonic.Path);
                if (!matchEnable.Success && !matchCalculation.Success)
                {
                    continue;
                }

                var matchAnswer = matchEnable.Success ? matchEnable : matchCalculation;
                string addMnemonic = $"{matchAnswer.Groups[1].Value}.Output.Calculation[{matchAnswer.Groups[2].Value}].Result[{matchAnswer.Groups[2].Value}]";
                if (this.OutputMnemonics.Any(m => string.Equals(m.Path, addMnemonic, StringComparison.Ordinal)))
                {
                    continue;
                }
                this.AddOutputMnemonic(addMnemonic);
            }

            var regexOutput = new Regex(@"^(.+)\.Output\.Calculation\[(\d+)\]\.");
            // Same key scheme as the field sort, except that Calculation[n] outputs supply the
            // index.
            var sortedOutputMnemonics = this.OutputMnemonics.OrderBy(x =>
            {
                if (x.Path.Contains("General"))
                {
                    return 0;
                }
                var match = regexOutput.Match(x.Path);
                if (match.Success)
                {
                    return int.Parse(match.Groups[2].Value);
                }
                return 1000;
            }).ToArray();

            this.OutputMnemonics.Clear();
            foreach (var mnemonic in sortedOutputMnemonics)
            {
                this.OutputMnemonics.Add(mnemonic);
            }
        }

        /// <summary>
        /// One shared instance goes into both lists, so a later change to the item shows up in
        /// both.
        /// </summary>
        private void AddOutputMnemonic(string mnemonic)
        {
            var item = new MnemonicItem(mnemonic);
            this.Mnemonics.Add(item);
            this.OutputMnemonics.Add(item);
        }
    }
}

using System.Linq;
using System.Reflection;
using a;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using Xunit;

namespace CadTools.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Two distinct ACI colours, so a colour copied from a source can be told apart from one
        /// left in place.
        /// </summary>
        static readonly Color Red = Color.FromColorIndex(ColorMethod.ByAci, 1);
        static readonly Color Green = Color.FromColorIndex(ColorMethod.ByAci, 3);
        /// <summary>
        /// Index 256 with ColorMethod.ByLayer is the colour EIBZHH is expected to leave on every
        /// entity.
        /// </summary>
        static readonly Color ByLayer = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        /// <summary>
        /// The licence check runs and refuses: the first time through the gate's once-per-process
        /// check (AppHelper.bmp), on every call through GetLicense.
        /// </summary>
        static void CheckRefuses()
        {
            AppHelper.bmp(0);
            // With a null context and instance, a refusal here is a null licence, not an
            // exception.
            Assert.Null(new EncryptedLicenseProvider().GetLicense(null, typeof(EntityCommands), null, false));
            // The commands' refusal path is taken while ErrorInfo.ep is 1; the gate tests below
            // rely on this state.
            Assert.Equal(1, ErrorInfo.ep);
        }

        /// <summary>Behind the refused check, the test itself sets the licensed state.</summary>
        static void BehindLicenceCheck()
        {
            CheckRefuses();
            // Cleared only after the refusal was seen, so every command test still proves the
            // check ran and refused before it runs licensed.
            ErrorInfo.ep = 0;
        }

        // ---- one test per command ----

        [Fact]
        public void EISHWZ_every_text_takes_the_picked_string()
        {
            var d = new TestDrawing();
            d.Layer("Locked", locked: true);
            d.Add(new DBText { TextString = "one" });
            var t2 = d.Add(new DBText { TextString = "two" });
            // The text on a locked layer is still rewritten, as the assertion over all entities
            // shows.
            d.Add(new DBText { Layer = "Locked", TextString = "three" });
            d.Ed.PickAnswers.Enqueue(t2.ObjectId);
            BehindLicenceCheck();

            EntityCommands.CopyTextToSelected();

            Assert.All(d.Entities, t => Assert.Equal("two", ((DBText)t).TextString));
            // Exactly one prompt, for the source text; the picked text itself also keeps "two".
            Assert.Equal(new[] { AppHelper.bmr(2500) }, d.Ed.Prompts);
        }

        [Fact]
        public void EISHWZ_text_picked_outside_model_space_is_still_read_after_its_transaction()
        {
            var d = new TestDrawing();
            d.Add(new DBText { TextString = "one" });
            // Entities lists model space only, so the paper-space source is excluded from the
            // Single check below.
            var paperSpace = new BlockTableRecord { Name = "*Paper_Space" };
            ((BlockTable)d.Db.BlockTableId.GetObject(OpenMode.ForWrite)).Add(paperSpace);
            var source = new DBText { TextString = "layout" };
            // The source's string must be taken out before the command's transaction ends, as the
            // test name says.
            d.Ed.PickAnswers.Enqueue(paperSpace.AppendEntity(source));
            BehindLicenceCheck();

            EntityCommands.CopyTextToSelected();

            Assert.Equal("layout", ((DBText)d.Entities.Single()).TextString);
        }

        [Fact]
        public void EISHGSH_text_source_texts_take_its_text_properties_others_layer_and_colour()
        {
            var d = new TestDrawing();
            d.Layer("Src");
            d.Layer("Locked", locked: true);
            var src = d.Add(new DBText { Layer = "Src", Color = Green, Height = 2.5, WidthFactor = 0.8, Rotation = 0.5, TextString = "s" });
            var text = d.Add(new DBText { TextString = "t" });
            var line = d.Add(new Line { Layer = "Locked", Linetype = "DASHED" });
            d.Ed.PickAnswers.Enqueue(src.ObjectId);
            BehindLicenceCheck();

            EntityCommands.MatchEntityProperties();

            text = (DBText)text.ObjectId.GetObject(OpenMode.ForRead);
            // A text target takes the text properties but keeps its own string "t".
            Assert.Equal(("Src", Green, 2.5, 0.8, 0.5, "t"), (text.Layer, text.Color, text.Height, text.WidthFactor, text.Rotation, text.TextString));
            // The line on a locked layer takes layer and colour but keeps its linetype.
            Assert.Equal(("Src", Green, "DASHED"), (line.Layer, line.Color, line.Linetype));
        }

        [Fact]
        public void EISHTYC_hides_the_pick_first_set_unlocking_only_their_locked_layers()
        {
            var d = new TestDrawing();
            var locked = d.Layer("Locked", locked: true);
            var other = d.Layer("Other", locked: true);
            var onLocked = d.Add(new Line { Layer = "Locked" });
            var onZero = d.Add(new Circle());
            var notPicked = d.Add(new Line { Layer = "Other" });
            // Only the pick-first set is hidden; "Other" holds no picked entity, so it stays
            // locked.
            d.Ed.SetImpliedSelection(new[] { onLocked.ObjectId, onZero.ObjectId });
            BehindLicenceCheck();

            EntityCommands.HideSelectedEntities();

            Assert.False(onLocked.Visible);
            Assert.False(onZero.Visible);
            Assert.True(notPicked.Visible);
            Assert.False(locked.IsLocked);
            Assert.True(other.IsLocked);
            Assert.Empty(d.Ed.Messages);
        }

        [Fact]
        public void EISHTQX_makes_every_hidden_entity_visible()
        {
            var d = new TestDrawing();
            d.Layer("Locked", locked: true);
            d.Add(new Line { Layer = "Locked", Visible = false });
            d.Add(new DBText());
            d.Add(new Circle { Visible = false });
            BehindLicenceCheck();

            EntityCommands.ShowAllEntities();

            Assert.All(d.Entities, e => Assert.True(e.Visible));
        }

        [Fact]
        public void EIXXBL_sets_linetype_scale_1_selects_all_and_reports()
        {
            var d = new TestDrawing();
            d.Layer("Locked", locked: true);
            d.Add(new Line { Layer = "Locked", LinetypeScale = 2 });
            d.Add(new Circle { LinetypeScale = 0.5 });
            d.Add(new DBText());
            BehindLicenceCheck();

            EntityCommands.ApplyScaleToSelected();

            Assert.All(d.Entities, e => Assert.Equal(1.0, e.LinetypeScale));
            // The pick-first set becomes every entity, including the one on the locked layer.
            Assert.Equal(d.Entities.Select(e => e.ObjectId), d.Ed.PickFirst);
            Assert.Equal(new[] { AppHelper.bmr(2516) }, d.Ed.Messages);
        }

        [Fact]
        public void EIBZHH_standardises_everything_then_gives_two_host_commands_and_reports()
        {
            var d = new TestDrawing();
            d.Layer("Locked", locked: true);
            d.Add(new Line { Layer = "Locked", Color = Red, Linetype = "DASHED", LinetypeScale = 2 });
            d.Add(new Hatch { Color = Green, Linetype = "HIDDEN", LinetypeScale = 0.5 });
            BehindLicenceCheck();

            EntityCommands.RunFullCleanup();

            Assert.All(d.Entities, e => Assert.Equal((ByLayer, "ByLayer", 1.0), (e.Color, e.Linetype, e.LinetypeScale)));
            // Two host commands in this order, the first with the argument 1000.
            Assert.Equal(new[] { new object[] { AppHelper.bmr(2280), 1000 }, new object[] { AppHelper.bmr(1796) } }, d.Ed.Commands);
            Assert.Equal(new[] { AppHelper.bmr(2520) }, d.Ed.Messages);
        }

        // ---- the licence gate ----

        [Theory]
        [InlineData("EISHWZ")]
        [InlineData("EISHGSH")]
        [InlineData("EISHTYC")]
        [InlineData("EISHTQX")]
        [InlineData("EIXXBL")]
        [InlineData("EIBZHH")]
        public void Without_a_licence_the_command_prints_the_refusal_and_changes_nothing(string command)
        {
            var d = new TestDrawing();
            d.Layer("Locked", locked: true);
            // Each command would change something here: a locked-layer text with colour, linetype
            // scale and string to reset.
            var text = d.Add(new DBText { Layer = "Locked", TextString = "a", Color = Red, LinetypeScale = 2 });
            // A hidden entity, so EISHTQX would also change the snapshot if the gate let it
            // through.
            d.Add(new DBText { TextString = "b", Height = 3, Visible = false });
            d.Ed.PickAnswers.Enqueue(text.ObjectId);
            // Both a pick answer and a pick-first set are ready, so a command that skipped the
            // gate would have input to act on.
            d.Ed.SetImpliedSelection(new[] { text.ObjectId });
            string before = d.Snapshot();
            CheckRefuses();
            // Single throws unless each InlineData names exactly one command's GlobalName.
            MethodInfo method = typeof(EntityCommands).GetMethods()
                .Single(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == command);

            // The refusal is printed, not thrown.
            Assert.Null(Record.Exception(() => method.Invoke(null, null)));

            Assert.NotEmpty(EncryptedLicenseProvider.CachedCode);
            // The printed refusal carries the cached code, which must not be empty.
            Assert.Contains(EncryptedLicenseProvider.CachedCode, ErrorInfo.et);
            Assert.Equal(new[] { ErrorInfo.et }, d.Ed.Messages);
            Assert.Equal(before, d.Snapshot());
            Assert.Empty(d.Ed.Commands);
            // The pick-first set is left as it was, unlike EIXXBL's licensed run.
            Assert.Equal(new[] { text.ObjectId }, d.Ed.PickFirst);
        }

        // ---- the branches the commands rest on ----

        [Fact]
        public void EISHGSH_polyline_source_width_only_to_polylines()
        {
            var d = new TestDrawing();
            d.Layer("Src");
            var src = d.Add(new Polyline { Layer = "Src", Color = Green, ConstantWidth = 0.5 });
            // ConstantWidth 0.5 reaches the polyline only; the text keeps its height of 3.
            var pl = d.Add(new Polyline());
            var text = d.Add(new DBText { Height = 3 });
            d.Ed.PickAnswers.Enqueue(src.ObjectId);
            BehindLicenceCheck();

            EntityCommands.MatchEntityProperties();

            Assert.Equal(("Src", Green, 0.5), (pl.Layer, pl.Color, pl.ConstantWidth));
            Assert.Equal(("Src", Green, 3.0), (text.Layer, text.Color, text.Height));
        }

        [Fact]
        public void EISHGSH_2d_polyline_source_gives_layer_and_colour_to_all()
        {
            var d = new TestDrawing();
            d.Layer("Src");
            // Polyline2d is not Polyline, so the polyline keeps its own width of 0.7.
            var src = d.Add(new Polyline2d { Layer = "Src", Color = Green });
            var pl = d.Add(new Polyline { ConstantWidth = 0.7 });
            var text = d.Add(new DBText { Height = 3 });
            d.Ed.PickAnswers.Enqueue(src.ObjectId);
            BehindLicenceCheck();

            EntityCommands.MatchEntityProperties();

            Assert.Equal(("Src", Green, 0.7), (pl.Layer, pl.Color, pl.ConstantWidth));
            Assert.Equal(("Src", Green, 3.0), (text.Layer, text.Color, text.Height));
        }

        [Fact]
        public void EISHGSH_hatch_source_gives_pattern_scale_angle_double_style_to_hatches()
        {
            var d = new TestDrawing();
            d.Layer("Src");
            var src = d.Add(new Hatch { Layer = "Src", Color = Green, PatternScale = 2, PatternAngle = 0.785, PatternDouble = true, HatchStyle = HatchStyle.Outer });
            // The pattern type and name are set after construction, through SetHatchPattern.
            src.SetHatchPattern(HatchPatternType.UserDefined, "ANSI31");
            var hatch = d.Add(new Hatch());
            var line = d.Add(new Line());
            d.Ed.PickAnswers.Enqueue(src.ObjectId);
            BehindLicenceCheck();

            EntityCommands.MatchEntityProperties();

            Assert.Equal(("Src", Green, HatchPatternType.UserDefined, "ANSI31", 2.0, 0.785, true, HatchStyle.Outer),
                (hatch.Layer, hatch.Color, hatch.PatternType, hatch.PatternName, hatch.PatternScale, hatch.PatternAngle, hatch.PatternDouble, hatch.HatchStyle));
            Assert.Equal(("Src", Green), (line.Layer, line.Color));
        }

        [Fact]
        public void EISHGSH_dimension_subclass_source_gives_style_and_text_to_all_dimensions()
        {
            var d = new TestDrawing();
            d.Layer("Src");
            // The source is AlignedDimension and the target RotatedDimension, so style and text
            // pass between dimension subclasses.
            var src = d.Add(new AlignedDimension { Layer = "Src", Color = Green, DimensionStyle = "ISO-25", DimensionText = "<> mm" });
            var dim = d.Add(new RotatedDimension());
            var line = d.Add(new Line());
            d.Ed.PickAnswers.Enqueue(src.ObjectId);
            BehindLicenceCheck();

            EntityCommands.MatchEntityProperties();

            Assert.Equal(("Src", Green, "ISO-25", "<> mm"), (dim.Layer, dim.Color, dim.DimensionStyle, dim.DimensionText));
            Assert.Equal(("Src", Green), (line.Layer, line.Color));
        }

        [Fact]
        public void EISHGSH_pick_of_a_class_not_allowed_is_rejected_then_cancel_changes_nothing()
        {
            var d = new TestDrawing();
            d.Layer("Src");
            var line = d.Add(new Line { Layer = "Src", Color = Green });
            d.Add(new DBText { Height = 3 });
            // A Line source is refused; only one answer is queued, so the command ends after the
            // rejection message with nothing changed.
            d.Ed.PickAnswers.Enqueue(line.ObjectId);
            string before = d.Snapshot();
            BehindLicenceCheck();

            EntityCommands.MatchEntityProperties();

            Assert.Equal(new[] { AppHelper.bmr(2512) }, d.Ed.Messages);
            Assert.Equal(before, d.Snapshot());
        }

        [Fact]
        public void EISHTYC_with_nothing_preselected_only_reports()
        {
            var d = new TestDrawing();
            d.Add(new Line());
            string before = d.Snapshot();
            BehindLicenceCheck();

            EntityCommands.HideSelectedEntities();

            Assert.Equal(new[] { AppHelper.bmr(2288) }, d.Ed.Messages);
            Assert.Equal(before, d.Snapshot());
        }

        [Fact]
        public void EISHWZ_cancelled_pick_changes_nothing()
        {
            // Nothing is queued, so the pick is cancelled; no message is expected.
            var d = new TestDrawing();
            d.Add(new DBText { TextString = "one" });
            d.Add(new DBText { TextString = "two" });
            string before = d.Snapshot();
            BehindLicenceCheck();

            EntityCommands.CopyTextToSelected();

            Assert.Equal(before, d.Snapshot());
            Assert.Empty(d.Ed.Messages);
        }
    }
}

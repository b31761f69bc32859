using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tallafen.Guides;
using Tallafen.Guides.Comments;
using Tallafen.Guides.UI;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.External;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>G3's grading rules and G8: a loaded guide's grades and its step comments.</summary>
    public class GuideStepsTests : RootScene
    {
        private readonly GuideDataManager _data;

        public GuideStepsTests()
        {
            if (WebClientManager.Instance == null) WebClientManager.Create("http://127.0.0.1:5000/");
            Create<GuidesManager>("Guides", "_objectsToKeep", new List<GameObject>());
            _data = GuideFileTests.AuthorGuide();
            // As the guides manager does once the guide is read: the step tracker starts on the first step.
            StepTracker.Instance.Initialise(_data);
        }

        /// <summary>The grade's rules: a guide with no failure passes, a critical failure always fails, and many minor failures send the operator back to the lowest level.</summary>
        [Fact]
        public void G3_GradingRules()
        {
            Guid minorStep = _data.Steps[0], criticalStep = _data.Steps[1];

            var passed = new GuideReport(new Dictionary<Guid, StepAnalytics>(), _data.Steps.Count, _data.PassRate);
            Assert.Equal("You passed every step of the guide!", passed.Report);
            Assert.Contains("You successfully completed this guide.", passed.Summary);
            Assert.False(passed.Failed);

            var critical = new GuideReport(new Dictionary<Guid, StepAnalytics> { { criticalStep, new StepAnalytics(criticalStep) { CriticalFailCount = 1 } } },
                _data.Steps.Count, _data.PassRate);
            Assert.Contains("You failed Task 1, Step 2:\n'Tighten the bolts'", critical.Report);
            Assert.Contains("This step was critical.", critical.Report);
            Assert.StartsWith("You had 1 critical failure and 0 minor failures.", critical.Summary);
            Assert.True(critical.Failed);

            var minor = new GuideReport(new Dictionary<Guid, StepAnalytics> { { minorStep, new StepAnalytics(minorStep) { MinorFailCount = 2 } } },
                _data.Steps.Count, _data.PassRate);
            Assert.DoesNotContain("critical.", minor.Report);
            Assert.Contains("If available, try again at training level 0 (AutoPlayback).", minor.Summary);
            Assert.True(minor.Failed);
        }

        [Fact]
        public void G8_StepComments()
        {
            CommentsManagerRE comments = Create<CommentsManagerRE>("Comments");
            PlayerLoop.RunFrame();
            Assert.Same(comments, GuidesCommentsManager.Instance);
            Guid step = StepTracker.Instance.CurrentStep;
            int before = _data.Comments.Count;

            Assert.True(comments.SaveTextComment("Use the long bolts").Result);
            Assert.True(comments.CommentsAddedThisSession);

            // A picture comment needs a picture; with one it is kept as PNG and comes back as a texture.
            Assert.False(comments.SavePictureComment("No picture", null).Result);
            var picture = new Texture2D(4, 2);
            Assert.True(comments.SavePictureComment("Housing", picture).Result);

            var added = _data.Comments.Skip(before).ToList();
            Assert.Equal(2, added.Count);
            Guid textId = added.Single(c => _data.GetCommentType(c.CommentId) == GuideCommentType.Text).CommentId;
            Guid pictureId = added.Single(c => _data.GetCommentType(c.CommentId) == GuideCommentType.Picture).CommentId;
            Assert.Equal(step, _data.GetCommentStepId(textId));
            Assert.Equal("Use the long bolts", _data.GetCommentText(textId));
            Assert.Equal("Unknown", _data.GetCommentAuthor(textId));
            Assert.Equal(picture.EncodeToPNG(), _data.GetCommentPicture(pictureId));
            Assert.NotNull(comments.GetTextureFromComment(pictureId));
            Assert.Null(comments.GetTextureFromComment(textId));

            comments.DeleteComment(textId);
            Assert.Equal(before + 1, _data.Comments.Count);
        }
    }

    /// <summary>G3 from the guides scene: the operator leaves an unfinished step, moves on, and ends the guide with its grade.</summary>
    public class OperatorStepsTests
    {
        /// <summary>The demo guide's package with a second step in its task, as an author saved it.</summary>
        private static void AddSecondStep(GuideSceneTests scene)
        {
            scene.EditServerGuide("</Step>", "</Step><Step><Description>Fasten the plate</Description><TetherPosition>0,0,0</TetherPosition>" +
                "<TaskID>1a2b3c4d-0000-4000-8000-000000000001</TaskID><StepID>1a2b3c4d-0000-4000-8000-000000000003</StepID><IsCritical>false</IsCritical></Step>");
        }

        [Fact]
        public void G3_OperatorStepsAndGrading()
        {
            using (var scene = new GuideSceneTests())
            {
                AddSecondStep(scene);
                GuideAssembly assembly = GuideModel.OpenWithAssembly(scene);
                GuideSceneTests.GhostMaterials(new AnimationCurve { keys = new[] { new Keyframe(0f, 0f), new Keyframe(1f, 1f) } });
                ProgressPanel prompt = CoreUIScene.Wired<ProgressPanel>("ProgressPanel", 1);
                StepTracker steps = StepTracker.Instance;
                Guid first = steps.CurrentStep, second = GuidesManager.Instance.DataManager.Steps[1];

                // The author asks for the assembly on a ghost in the first step, then hands over to the operator.
                GhostMethods.AddGhost(assembly.TopNode);
                GuidesUI.StepPanel.OnToggleModePressed();
                PlayerLoop.RunFrames(3);
                Assert.True(GuidesManager.Instance.IsOperatorMode);
                ProgressTracker progress = GuidesManager.Instance.ProgressTracker;
                Assert.Single(progress.GhostsThisStep);
                var next = SceneWiring.Get<UnityEngine.UI.Button>(GuidesUI.StepPanel, "_nextStepButton");

                // Next step with the ghost not reached: the step stays and the prompt asks before going on.
                next.onClick.Invoke();
                Assert.False(progress.StepComplete);
                Assert.Equal(first, steps.CurrentStep);
                Assert.True(SceneWiring.Get<GameObject>(prompt, "_panelObject").activeSelf);

                // Going on anyway skips the step as failed.
                SceneWiring.Get<UnityEngine.UI.Button>(prompt, "_yesButton").onClick.Invoke();
                PlayerLoop.RunFrames(3);
                Assert.Equal(second, steps.CurrentStep);
                Assert.True(steps.IsFinalStep);
                Assert.Empty(progress.GhostsThisStep);

                // The last step asks for nothing: its button ends the guide, and the end panel grades it.
                next.onClick.Invoke();
                GuideEndPanel end = GuidesUI.GuideEndPanel;
                Assert.True(SceneWiring.Get<GameObject>(end, "_panelObj").activeSelf);
                Assert.Equal("Unfortunately, you failed the guide.", SceneWiring.Get<TMPro.TextMeshProUGUI>(end, "_passFailMessage").text);
                string summary = SceneWiring.Get<TMPro.TextMeshProUGUI>(end, "_summaryTextArea").text;
                Assert.StartsWith("You had 0 critical failures and 1 minor failure.", summary);
                Assert.Contains("Try again at this level.", summary);
                Assert.Equal("You failed Task 1, Step 1:\n'Place the plate on the bench'", SceneWiring.Get<TMPro.TextMeshProUGUI>(end, "_detailsTextArea").text.TrimEnd());
                // The outline opens with the skipped step marked.
                Assert.Contains("1.1 Place the plate on the bench (failed)", SceneWiring.Get<TMPro.TextMeshProUGUI>(GuidesUI.OutlinePanel, "_outlineText").text);
            }
        }
    }
}

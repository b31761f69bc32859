using System;
using System.Collections.Generic;
using System.Linq;
using Tallafen.Guides;
using Tallafen.Guides.Comments;
using Tests.Root;
using UnityEngine;
using XR.External;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>G3 and G8: a loaded guide's grading report and its step comments.</summary>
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

        [Fact]
        public void G3_GradingReport()
        {
            Guid minorStep = _data.Steps[0], criticalStep = _data.Steps[1];

            var passed = new GuideReport(new Dictionary<Guid, StepAnalytics>(), _data.Steps.Count, _data.PassRate);
            Assert.Equal("You passed every step of the guide!", passed.Report);
            Assert.Equal(0, passed.TotalCriticalFailures);

            var failures = new Dictionary<Guid, StepAnalytics>
            {
                { minorStep, new StepAnalytics(minorStep) { MinorFailCount = 2 } },
                { criticalStep, new StepAnalytics(criticalStep) { CriticalFailCount = 1 } },
            };
            var report = new GuideReport(failures, _data.Steps.Count, _data.PassRate);
            Assert.Equal(2, report.TotalMinorFailures);
            Assert.Equal(1, report.TotalCriticalFailures);
            Assert.Contains("You failed Task 1, Step 2:", report.Report);
            Assert.Contains("'Tighten the bolts'", report.Report);
            Assert.Contains("This step was critical.", report.Report);
            Assert.StartsWith("You had 1 critical failure and 2 minor failures.", report.Summary);
            // A critical failure always fails the guide.
            Assert.True(report.Failed);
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
}

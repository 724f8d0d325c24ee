/*
 * Pushes the template manager's selection, size criteria and shape settings into the camera
 * execution settings, once on attach and again after each selected-template or state change the
 * manager reports.
 */
using System.Collections.Generic;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Services.Camera;

namespace DorleLix.Modules.Shared.Components.ObjectTemplateManager;

/// <summary>
/// Keeps the camera execution settings in sync with the object template manager.
/// </summary>
public static class ObjectTemplateTargetSync
{
	public static void Attach(
		ObjectTemplateManagerViewModel manager, CameraExecutionSettingsViewModel camera)
	{
		// Each Attach call adds another pair of handlers; nothing detaches them.
		manager.SelectedTemplateChanged += _ => Sync(manager, camera);
		manager.TemplateStateChanged += () => Sync(manager, camera);

		Sync(manager, camera);
	}

	private static void Sync(
		ObjectTemplateManagerViewModel manager, CameraExecutionSettingsViewModel camera)
	{
		var template = manager.SelectedTemplate;
		var expectedArea = manager.ComputeExpectedAreaPxBounds();
		var crit = manager.CurrentSizeCriteria;
		var hasShapeExemplars = manager.ActiveShapeTemplate?.HasExemplars == true;

		// Detection is on with a selected template or a shape template that has exemplars; size
		// criteria go through only with a template.
		camera.SetTemplateDetectionCriteria(
			template != null || hasShapeExemplars,
			crit.ReferenceLongMm,
			crit.ReferenceShortMm,
			(float)crit.EquivalentSimilarityThreshold,
			template?.Name,
			manager.ExpectedShapeValue,
			manager.ShapeMatchThreshold,
			manager.HoughCircleSensitivity,
			expectedArea?.Item1,
			expectedArea?.Item2,
			manager.ShouldRelaxDetection,
			template == null ? null : crit,
			manager.CurrentHoughOverrides,
			manager.ActiveShapeTemplate);

		// The matcher is null without a template; with one, it asks the manager at call time.
		camera.SetCustomTargetOption(
			manager.GetSelectedTemplateTargetLabel(),
			template == null
				? null
				: (IReadOnlyList<TrackedObject> trackedObjects) =>
					manager.FindBestMatchingTrackedObject(trackedObjects),
			template != null);
	}
}

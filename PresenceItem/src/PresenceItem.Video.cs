using System;

using Collabrary;

namespace PresenceItem
{
	/// <summary>
	/// The camera part of the presence item: the snapshot camera and the big video camera.
	/// </summary>
	public partial class PresenceItem
	{
		private void StartVideo ()
		{
			this.camera = new Camera ();
			this.camera.Captured += new CameraCapturedEventHandler (camera_Captured);
			this.camera.DeviceChanged += new CameraDeviceChangedEventHandler (camera_DeviceChanged);
			this.camera.Start ();
		}

		private void StopVideo ()
		{
			// camera goes back to null, so nimbusSub_Notified starts a new one when the nimbus
			// rises again.
			if (this.camera != null)
			{
				this.camera.Captured -= new CameraCapturedEventHandler (camera_Captured);
				this.camera.DeviceChanged -= new CameraDeviceChangedEventHandler (camera_DeviceChanged);
				this.camera.Stop ();
				this.camera = null;
			}
		}

		private void StartBigVideo ()
		{
			// Called on every request while allowed; one big camera runs for all viewers, and none
			// without a camera.
			if (this.bigCamera == null && this.cameraAvailable)
			{
				this.bigCamera = new Camera ();
				this.bigCamera.Captured += new CameraCapturedEventHandler (bigCamera_Captured);
				this.bigCamera.Start ();
			}
		}

		private void StopBigVideo ()
		{
			if (this.bigCamera != null)
			{
				this.bigCamera.Captured -= new CameraCapturedEventHandler (bigCamera_Captured);
				this.bigCamera.Stop ();
				this.bigCamera = null;
			}
		}
	}
}

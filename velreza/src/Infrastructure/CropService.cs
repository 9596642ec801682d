/*
 * Lets the user take or pick one photo and then crop it, keeping all state in static members.
 * TakeNewPhoto or ChooseExistingPhoto must run first. Both store the bytes in UncroppedFile, and
 * on Android they also store the file path in imageFile. On iOS, CropIOS crops those bytes into
 * CroppedImage. On Android, CropAndroid passes the work to androidCropFunction, which is assigned
 * from outside this class. Clear drops both byte arrays but keeps imageFile.
 */
using NativeMedia;
using Plugin.ImageEdit;
using Serilog;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using static Xamarin.Essentials.Permissions;
using Device = Xamarin.Forms.Device;

namespace velreza.Infrastructure
{
    public class CropService
    {

        public static string imageFile;

        public static byte[] UncroppedFile { get; private set; }
        public static byte[] CroppedImage { get; set; }
        /// <summary>
        /// The arguments are fractions of the image size. For a 1000 by 800 image, x 0.1, y 0.25,
        /// width 0.5 and height 0.5 give a 500 by 400 crop starting at pixel (100, 200).
        /// </summary>
        public static async Task CropIOS(double x, double y, double width, double height)
        {
            if (Device.RuntimePlatform != Device.iOS || UncroppedFile == null) return;
            using (var image = await CrossImageEdit.Current.CreateImageAsync(UncroppedFile)) {
                var iW = image.Width;
                var iH = image.Height; 
                
                var cropX = (int)(x * iW);
                var cropY = (int)(y * iH);
                var cropW = (int)(width * iW);
                var cropH = (int)(height * iH);

                var resizeW = 320;
                var resizeH = 0;

                // A zero-size crop returns early and leaves CroppedImage at its previous value.
                if (cropW <= 0 || cropH <= 0) return;

                // Cropping, resizing to 320 pixels wide and PNG encoding run on a thread-pool
                // thread. The image is disposed only after that work finishes.
                CroppedImage = await Task.Run(() =>
                {
                    return image.Crop(cropX, cropY, cropW, cropH).Resize(resizeW, resizeH).ToPng();
                });
            }
        }





        public static async Task<bool> TakeNewPhoto()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                // Any failure on iOS, from the capture-support check through reading the stream,
                // is logged and reported as false.
                try
                {
                    if (!NativeMedia.MediaGallery.CheckCapturePhotoSupport()) return false;
                    if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted) return false;

                    MemoryStream ms = new MemoryStream();
                    await (await (await NativeMedia.MediaGallery.CapturePhotoAsync()).OpenReadAsync()).CopyToAsync(ms);
                    UncroppedFile = ms.ToArray();
                    return true;
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    Log.Error(fnsEx, "Camera feature not supported on this device");
                    return false;
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                    return false;
                }
            }
            else if (Device.RuntimePlatform == Device.Android)
            {

                // This branch has no try/catch, so exceptions from capture or reading reach the
                // caller. A null photo or an empty file name yields false.
                var photo = await MediaPicker.CapturePhotoAsync();
                if (photo == null || string.IsNullOrEmpty(photo.FileName)) return false;
                MemoryStream ms = new MemoryStream();
                photo.OpenReadAsync().Result.CopyTo(ms);
                UncroppedFile = ms.ToArray();
                // The path is kept because CropAndroid needs it. The iOS branches never set it.
                imageFile = photo.FullPath;
                return true;
            }
            return false;
        }

        public static async Task<bool> ChooseExistingPhoto()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                try
                {
                    // Picks at most one image, and only the first file is read.
                    var newFiles = (await NativeMedia.MediaGallery.PickAsync(1, MediaFileType.Image))?.Files?.ToArray();
                    if (newFiles == null || newFiles.Count() < 1) return false;
                    try
                    {
                        //Save the file
                        MemoryStream ms = new MemoryStream();
                        await (await newFiles[0].OpenReadAsync()).CopyToAsync(ms);
                        UncroppedFile = ms.ToArray();
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, e.Message);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                    return false;
                }

            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                var photo = await MediaPicker.PickPhotoAsync();
                if (photo == null || string.IsNullOrEmpty(photo.FileName)) return false;

                MemoryStream ms = new MemoryStream();
                photo.OpenReadAsync().Result.CopyTo(ms);
                UncroppedFile = ms.ToArray();
                imageFile = photo.FullPath;
                return true;
            }
            return false;

        }

        /// <summary>
        /// Receives the success callback from CropAndroid. While this is null, CropAndroid does
        /// nothing and the callback never runs.
        /// </summary>
        public static Action<Action<string>> androidCropFunction;

        public static void CropAndroid(Action<string> OnSuccess)
        {
            // Does nothing unless running on Android with a path from an earlier take or pick.
            if (Device.RuntimePlatform != Device.Android || string.IsNullOrEmpty(imageFile)) return;
            Device.BeginInvokeOnMainThread(() =>
            {
                androidCropFunction?.Invoke(OnSuccess);
            });
        }

        public static void Clear()
        {
            UncroppedFile = null;
            CroppedImage = null;
        }
    }
}

// A stand-in for the Unity API: skeleton declarations, to be moved into the area files.
using System;
namespace UnityEngine
{



}

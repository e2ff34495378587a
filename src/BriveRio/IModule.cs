/*
 * Declares a module contract with initialization from a service provider, plus parameterless start
 * and stop.
 */
using System;

namespace BriveRio
{
 public interface IModule
 {
  void Init(System.IServiceProvider services);
  void Start();
  void Stop();
 }
}

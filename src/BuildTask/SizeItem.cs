/*
 * Records the size of one downloaded block and when it arrived, for the rolling network rate. Zero
 * makes a size-0 item stamped now under a fresh id.
 */
using MewCommon.Restful;
using System;

namespace MewDownloader.BuildTask {
  class SizeItem {
    public string BlockId { get; set; }
    public int Size { get; set; }
    public DateTime Time { get; set; }
    public SizeItem(string blockId, int size, DateTime time) {
      this.BlockId = blockId;
      this.Size = size;
      this.Time = time;
    }
    public static SizeItem Zero() {
      return new SizeItem(EntityIdUtil.NewCreateEntityId(), 0, DateTime.Now);
    }
  }
}

using System.Text;
using System.Windows.Forms;
using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.ServiceProcess;
using System.Collections.Generic;

namespace Velledex.FoundationFieldbus
{
  public class Block : Node
  {
    private uint index = 0;
    private BlockType type = BlockType.None;
    private uint ddMemberId = 0;
    private uint ddItemId = 0;
    private ushort ddRev = 0;
    private ushort profile = 0;
    private ushort profileRev = 0;
    private uint execTime = 0;
    private uint execPeriod = 0;
    private ushort numParams = 0;
    private ushort nextFbToExec = 0;
    private ushort viewStartIndex = 0;
    private byte numView3 = 0;
    private byte numView4 = 0;
    private List<View> blockViews = new List<View>( );
    /// <summary>
    /// Measured in 100 ns TimeSpan ticks; 100000000 ticks is 10 seconds.
    /// </summary>
    private long modeTimeout = 100000000;
    private object SyncRoot = new object( );

    /// <summary>
    /// The name starts empty and is replaced by the tag from the header; a null header or one not
    /// exactly 62 bytes long throws.
    /// </summary>
    internal Block( Vfd v, uint index, BlockType type, byte[ ] block )
      : base( "", v )
    {
      // type must share at least one flag with BlockType.All, otherwise ArgumentException is
      // thrown.
      if ( ( type & BlockType.All ) == 0 )
      {
        throw new ArgumentException( string.Format( "Invalid BlockType: {0} in creating block.", type ) );
      }

      this.type = type;
      this.index = index;

      parseBlockStructure( block );
    }

    internal override void AddChild( Node childNode )
    {
      lock ( SyncRoot )
      {
        this.ChildrenList.Add( childNode );
      }
    }

    internal override void RemoveAllChildren( )
    {
      lock ( SyncRoot )
      {
        base.RemoveAllChildren( );
        // Views are cleared with the children because their parameters are children too; GetView
        // rebuilds both.
        blockViews.Clear( );
      }
    }

    private View[ ] GetReadViews( )
    {
      View[ ] l = null;
      lock ( SyncRoot )
      {
        if ( blockViews.Count > 0 )
        {
          l = new View[ blockViews.Count ];
          blockViews.CopyTo( l, 0 );
        }
      }

      return l;
    }

    private View GetReadView( string name )
    {
      lock ( SyncRoot )
      {
        // SyncRoot is entered again inside GetReadViews; Monitor locks are reentrant on the same
        // thread.
        View[ ] l = GetReadViews( );
        if ( l != null )
        {
          for ( int x = 0; x < l.Length; x++ )
          {
            if ( l[ x ].Name.Equals( name ) )
            {
              return l[ x ];
            }
          }
        }
      }

      return null;
    }

    internal void BlockHeaderTagChanged( string newTag )
    {
      lock ( SyncRoot )
      {
        SetName( newTag );
      }
    }

    private void parseBlockStructure( byte[ ] block )
    {
      // Only a complete header is accepted; both checks throw ArgumentException, which Read turns
      // into a null result.
      if ( block == null )
      {
        throw new ArgumentException( "Input array cannot be null in parsing block structure.", "block" );
      }
      else if ( block.Length != 62 )
      {
        throw new ArgumentException( string.Format( "Input array length is not equal to 62 in parsing block structure, array length:{0}.", block.Length ), "block" );
      }

      MemoryStream ms = null;
      BinaryReader br = null;

      try
      {
        ms = new MemoryStream( block );
        br = new BinaryReader( ms );

        //as per spec number data type read bytes in big endian order
        br.BaseStream.Position = 0;
        byte[ ] t = new byte[ 32 ];

        // Header layout, 62 bytes: tag 32, member id 4, item id 4, DD revision 2, profile 2,
        // profile revision 2, execution time 4, execution period 4, parameter count 2, next FB 2,
        // view start 2, VIEW_3 count 1, VIEW_4 count 1.
        t = br.ReadBytes( 32 );
        // Fields are assigned under SyncRoot so a parse started from Read does not interleave with
        // another.
        lock ( SyncRoot )
        {
          // All 32 tag bytes are decoded as UTF-8, so any padding in the tag stays part of the
          // name.
          this.SetName( System.Text.Encoding.UTF8.GetString( t ) );

          // BinaryReader reads little-endian but the header is big-endian. Each value is
          // reinterpreted as signed, swapped with NetworkToHostOrder and cast back, which keeps
          // all 32 or 16 bits.
          this.ddMemberId = ( uint )IPAddress.NetworkToHostOrder( ( int )br.ReadUInt32( ) );
          this.ddItemId = ( uint )IPAddress.NetworkToHostOrder( ( int )br.ReadUInt32( ) );
          this.ddRev = ( ushort )IPAddress.NetworkToHostOrder( ( short )br.ReadUInt16( ) );
          this.profile = ( ushort )IPAddress.NetworkToHostOrder( ( short )br.ReadUInt16( ) );
          this.profileRev = ( ushort )IPAddress.NetworkToHostOrder( ( short )br.ReadUInt16( ) );
          this.execTime = ( uint )IPAddress.NetworkToHostOrder( ( int )br.ReadUInt32( ) );
          this.execPeriod = ( uint )IPAddress.NetworkToHostOrder( ( int )br.ReadUInt32( ) );
          this.numParams = ( ushort )IPAddress.NetworkToHostOrder( ( short )br.ReadUInt16( ) );
          this.nextFbToExec = ( ushort )IPAddress.NetworkToHostOrder( ( short )br.ReadUInt16( ) );
          this.viewStartIndex = ( ushort )IPAddress.NetworkToHostOrder( ( short )br.ReadUInt16( ) );
          this.numView3 = br.ReadByte( );
          this.numView4 = br.ReadByte( );
        }
      }
      finally
      {
        if ( br != null )
        {
          br.Close( );
        }
        if ( ms != null )
        {
          ms.Close( );
        }
      }
    }

    #region Block Basic Operations

    internal byte[ ] Read( uint index, uint subindex )
    {
      byte[ ] x = null;
      lock ( SyncRoot )
      {
        // index is relative to this block; the VFD is addressed at DirectoryIndex + index.
        x = ( ( Vfd )this.Parent ).Read( this.index + index, subindex );

        if ( x != null )
        {
          // Index 0 subindex 0 is parsed as the block header, so the cached fields follow the
          // device. A reply that is not exactly 62 bytes is logged and the read returns null
          // instead of the bytes.
          if ( ( index == 0 ) && ( subindex == 0 ) )
          {
            try
            {
              parseBlockStructure( x );
            }
            catch ( IOException e )
            {
              Logger.LogMsg( LogLevel.Error, "Block Read index:" + index + ", subindex:" + subindex + ", has IOException. Error: " + e.Message );
              return null;
            }
            catch ( ArgumentException e )
            {
              Logger.LogMsg( LogLevel.Error, "Block Read index:" + index + ", subindex:" + subindex + ", has ArgumentException. Error: " + e.Message );
              return null;
            }
          }
          return x;
        }
      }

      return null;
    }

    internal void Write( uint index, uint subindex, byte[ ] data )
    {
      lock ( SyncRoot )
      {
        ( ( Vfd )this.Parent ).Write( this.index + index, subindex, data );
      }
    }
    #endregion

    #region  Public interface implementation

    internal DeviceSignature GetDevSignature( )
    {
      string blockPath = this.GetPath( );
      // The signature is read only from a resource block; any other block logs and returns null.
      if ( IsResourceBlock( ) == false )
      {
        Logger.LogMsg( LogLevel.Error, string.Format( "Attempted to read device signature from {0}", blockPath ) );
        return null;
      }

      long mId = 0;
      int dType = 0;
      short devVersion = 0, ddRev = 0;

      // Any failed read returns null at once, so a signature is built only when all four reads
      // succeed.
      lock ( SyncRoot )
      {
        byte[ ] manId = Read( ( uint )ResBlockIndex.MANUFAC_ID, 0 );
        if ( manId == null )
        {
          Logger.LogMsg( LogLevel.Error, string.Format( "Unable to read manufacturer Id from {0}", blockPath ) );

          return null;
        }

        // The manufacturer id is the first four reply bytes, big-endian: 00 01 02 03 gives
        // 0x00010203. A long keeps a leading byte of 0x80 or more positive. The reply must hold at
        // least four bytes.
        for ( int x = 0; x < 4; x++ )
        {
          mId = ( mId << 8 ) + ( manId[ x ] & 0xFF );
        }

        byte[ ] devType = Read( ( uint )ResBlockIndex.DEV_TYPE, 0 );
        if ( devType == null )
        {
          Logger.LogMsg( LogLevel.Error, string.Format( "Unable to read device type from {0}", blockPath ) );

          return null;
        }

        // The device type is two bytes, big-endian: 12 34 gives 0x1234.
        for ( int x = 0; x < 2; x++ )
        {
          dType = ( dType << 8 ) + ( devType[ x ] & 0xFF );
        }

        byte[ ] devRev = Read( ( uint )ResBlockIndex.DEV_REV, 0 );
        if ( devRev == null )
        {
          Logger.LogMsg( LogLevel.Error, string.Format( "Unable to read device revision from {0}", blockPath ) );
          return null;
        }
        // Only the first byte of the device revision and of the DD revision is used.
        devVersion = ( short )( devRev[ 0 ] & 0xFF );

        byte[ ] ddRevision = Read( ( uint )ResBlockIndex.DD_REV, 0 );
        if ( ddRevision == null )
        {
          Logger.LogMsg( LogLevel.Error, string.Format( "Unable to read dd revision from {0}", blockPath ) );
          return null;
        }
        ddRev = ( short )( ddRevision[ 0 ] & 0xFF );
      }

      return new DeviceSignature( mId, dType, devVersion, ddRev );
    }

    private BlockModes ReadModeBlkField( uint subIndex )
    {
      lock ( SyncRoot )
      {
        // The first reply byte passes through Utilities.ReverseByte before conversion, mirroring
        // WriteModeBlkField; both sides must stay in step.
        byte[ ] m = Read( ( uint )ResBlockIndex.MODE_BLK, subIndex );

        if ( ( m != null ) && ( m.Length != 0 ) )
        {
          Utilities.ReverseByte( m );
          return ( BlockModes )Enum.ToObject( typeof( BlockModes ), m.GetValue( 0 ) );
        }

        // A null or empty reply becomes ArgumentException naming the subindex; the mode properties
        // let it propagate.
        throw new ArgumentException( "Invalid sub index in reading Mode_Blk.", subIndex.ToString( ) );
      }
    }

    private void WriteModeBlkField( uint subIndex, BlockModes mode )
    {
      lock ( SyncRoot )
      {
        byte[ ] m = new byte[ 1 ];
        m[ 0 ] = Utilities.ReverseByte( ( byte )mode );
        Write( ( uint )ResBlockIndex.MODE_BLK, subIndex, m );
      }
    }

    public Node GetParameterByIndex( int index )
    {
      lock ( SyncRoot )
      {
        // index is relative to the block. A parameter is created on first request and cached as a
        // child, so later calls return the same node.
        int paramIndex = this.DirectoryIndex + index;
        Node n = GetParameter( paramIndex );
        if ( n == null )
        {
          n = Utilities.GetIndexParameter( this, ( Vfd )this.Parent, paramIndex );
          this.AddChild( n );
        }
        return n;
      }
    }

    private Node GetParameter( int index )
    {
      lock ( SyncRoot )
      {
        // Children are copied before scanning. Every child must implement IFdaParameter or the
        // cast throws, and matching uses the absolute directory index.
        Node[ ] t = new Node[ this.Children.Count ];
        this.Children.CopyTo( t, 0 );

        for ( int x = 0; x < t.Length; x++ )
        {
          if ( ( ( IFdaParameter )t[ x ] ).Index == index )
          {
            return t[ x ];
          }
        }
      }

      return null;
    }
    #endregion

    #region Public Interface implementation
    public int NumberOfParameters
    {
      get { return this.numParams; }
    }


    internal ushort NextFbToExec
    {
      get { return this.nextFbToExec; }
    }

    #region Mode Properties
    public BlockModes TargetMode
    {
      get
      {
        lock ( SyncRoot )
        {
          // This will throw exception if field can't be read
          return this.ReadModeBlkField( ( uint )( ModeIndex.TARGET ) );
        }
      }

      set
      {
        lock ( SyncRoot )
        {
          // This will throw exception if field can't be written
          this.WriteModeBlkField( ( uint )( ModeIndex.TARGET ), value );
        }
      }// set
    }    //public TargetMode

    public BlockModes ActualMode
    {
      get
      {
        lock ( SyncRoot )
        {
          // This will throw exception if field can't be read
          return this.ReadModeBlkField( ( uint )( ModeIndex.ACTUAL ) );
        }
      }
    }

    public BlockModes NormalMode
    {
      get
      {
        lock ( SyncRoot )
        {
          // This will throw exception if field can't be read   
          return this.ReadModeBlkField( ( uint )( ModeIndex.NORMAL ) );
        }
      }

      set
      {
        lock ( SyncRoot )
        {
          // This will throw exception if field can't be written
          this.WriteModeBlkField( ( uint )( ModeIndex.NORMAL ), value );
        }
      }
    }

    public BlockModes PermittedMode
    {
      get
      {
        lock ( SyncRoot )
        {
          // This will throw exception if field can't be read
          return this.ReadModeBlkField( ( uint )( ModeIndex.PERMITTED ) );
        }
      }

      set
      {
        lock ( SyncRoot )
        {
          // This will throw exception if field can't be written 
          this.WriteModeBlkField( ( uint )( ModeIndex.PERMITTED ), value );
        }
      }
    }

    public bool SetMode( BlockModes target, BlockModes expectedActual )
    {
      bool retVal = false;
      long startTime;
      try
      {
        // When the target already equals the request, this returns false with no write and no
        // wait.
        if ( this.TargetMode == target )
        {
          return retVal;
        }
        this.TargetMode = target;
      }
      catch ( FieldbusException fe )
      {
        Logger.LogMsg( LogLevel.Error, "Block Set Mode has FieldbusException. Error:" + fe.Message );
        return retVal;
      }
      catch ( ArgumentException ae )
      {
        Logger.LogMsg( LogLevel.Error, "Block Set Mode has ArgumentException. Error:" + ae.Message );
        return retVal;
      }

      // Elapsed time is measured in wall-clock ticks against modeTimeout.
      startTime = DateTime.Now.Ticks;
      //wait until actual mode is switched to target mode
      while ( true )
      {
        try
        {
          // Polls every 50 ms until ActualMode equals expectedActual. A read error ends the wait
          // with false rather than retrying.
          if ( this.ActualMode == expectedActual )
          {
            break;
          }
        }
        catch ( FieldbusException fe )
        {
          Logger.LogMsg( LogLevel.Error, "Block Set Mode: Unable to read Actual mode:" + fe.Message );
          return retVal;
        }
        catch ( ArgumentException ae )
        {
          Logger.LogMsg( LogLevel.Error, "Block Set Mode has ArgumentException. Error:" + ae.Message );
          return retVal;
        }

        if ( ( DateTime.Now.Ticks - startTime ) > modeTimeout )
        {
          Logger.LogMsg( LogLevel.Error, "Error: Set Mode block mode switch to " + target + " timed out." );
          return retVal;
        }

        System.Threading.Thread.Sleep( 50 );
      }

      return true;
    }

    public bool SetMode( BlockModes mode )
    {
      // The single-argument form waits for the actual mode to become the requested mode itself.
      return SetMode( mode, mode );
    }

    public System.TimeSpan ModeTimeout
    {
      get
      {
        return System.TimeSpan.FromTicks( modeTimeout );
      }
      set
      {
        // A zero or negative timeout is rejected; with it SetMode would give up after the first
        // poll that misses.
        if ( value.Ticks <= 0 )
        {
          throw new ArgumentException( "ModeTimeout is null or TimeSpan ticks value is less than 1." );
        }
        lock ( SyncRoot )
        {
          modeTimeout = value.Ticks;
        }
      }
    }

    #endregion
    #region Type Properties
    public BlockType Type
    {
      get { return this.type; }
    }

    public bool IsResourceBlock( )
    {
      return ( this.Type == BlockType.Resource );
    }
    public bool IsTransducerBlock( )
    {
      return ( this.Type == BlockType.Transducer );
    }
    public bool IsFunctionBlock( )
    {
      return ( this.Type == BlockType.Function );
    }
    public int DirectoryIndex
    {
      get { return ( int )this.index; }
    }
    #endregion
    #region Execution Properties
    public TimeSpan ExecutionTime
    {
      get
      {
        // execTime counts converter units; multiplying turns it into TimeSpan ticks.
        return new TimeSpan( this.execTime * ( ushort )CntrlConstants.ACTUAL_TIME_CONVERTER );
      }
    }

    public TimeSpan PeriodOfExecution
    {
      get
      {
        return new TimeSpan( this.execPeriod * ( ushort )CntrlConstants.ACTUAL_TIME_CONVERTER );
      }

      set
      {
        // Rejecting anything below one converter unit keeps the stored count at least 1.
        if ( value.Ticks < ( long )CntrlConstants.ACTUAL_TIME_CONVERTER )
        {
          throw new ArgumentException( "PeriodOfExecution is null or TimeSpan ticks value is less than 32." );
        }

        lock ( SyncRoot )
        {
          // The period is kept as a whole count of ACTUAL_TIME_CONVERTER units and the remainder
          // is truncated, so 10.7 units are stored as 10.
          int execPeri = ( int )( value.Ticks / ( ushort )CntrlConstants.ACTUAL_TIME_CONVERTER );

          // Swapping to network order before BitConverter gives the big-endian four bytes the
          // header field uses.
          byte[ ] t = BitConverter.GetBytes( IPAddress.HostToNetworkOrder( execPeri ) );

          // Subindex 8 of the block header is the execution period. It is the eighth field after
          // tag, member id, item id, DD revision, profile, profile revision and execution time.
          // The cached value changes only after Write returns without throwing.
          this.Write( 0, 8, t );

          this.execPeriod = ( uint )execPeri;
        }
      }
    }

    #endregion
    #region Description Attributes
    public int DescriptionItemId
    {
      get { return ( int )this.ddItemId; }
    }
    #endregion
    #region View Attributes
    public byte View3Count
    {
      get { return this.numView3; }
    }

    public byte View4Count
    {
      get { return this.numView4; }
    }
    #endregion
    #endregion

    public int Profile
    {
      get { return ( this.profile & 0xFFFF ); }
    }

    public int ProfileRevision
    {
      get { return ( this.profileRev & 0xFFFF ); }
    }

    private int ViewStartIndex
    {
      get { return this.viewStartIndex; }
    }

    #region Public Interface implementation
    public View GetView( int viewNumber, int subViewNumber )
    {
      View retView = null;
      string viewName = null;

      // A negative sub-view throws before locking; 0 is then taken as sub-view 1.
      if ( subViewNumber < 0 )
      {
        throw new ArgumentOutOfRangeException( viewNumber.ToString( ), "Invalid subViewNumber values in getting view." );
      }

      lock ( SyncRoot )
      {
        if ( subViewNumber == 0 )
          subViewNumber = 1; //valid sub-view numbers begins at 1.

        // VIEW_1 and VIEW_2 accept only sub-view 1. VIEW_3 and VIEW_4 accept 1 up to their counts
        // from the header.
        if ( ( ( subViewNumber < 1 ) || ( viewNumber < 1 )
          || ( viewNumber > 4 )
          || ( ( viewNumber < 3 ) && ( subViewNumber > 1 ) )
          || ( ( viewNumber == 3 ) && ( subViewNumber > this.View3Count ) )
          || ( ( viewNumber == 4 ) && ( subViewNumber > this.View4Count ) ) ) )
        {
          throw new ArgumentOutOfRangeException( viewNumber.ToString( ), "Invalid viewNumber and/or subViewNumber values in getting view." );
        }

        // Views sit one after another from ViewStartIndex: VIEW_1, VIEW_2, then the numView3
        // VIEW_3 entries, then the VIEW_4 entries. With start S, VIEW_1.1 is S, VIEW_2.1 is S+1,
        // VIEW_3.1 is S+2 and VIEW_3.2 is S+3.
        int viewIndex = this.ViewStartIndex + viewNumber + subViewNumber - 2;
        // VIEW_4 entries follow all VIEW_3 entries, so the VIEW_3 entries beyond the first are
        // skipped. With two VIEW_3 entries, VIEW_4.1 lands at S+3+1 = S+4.
        if ( viewNumber > 3 )
          viewIndex += this.View3Count - 1;

        viewName = "VIEW_" + viewNumber + "." + ( subViewNumber ).ToString( );
        retView = this.GetReadView( viewName );
        // Views are cached by name. A new view's parameters become block children unless one with
        // the same index exists, so GetParameterByIndex finds them.
        if ( retView == null )
        {
          retView = new View( this, viewIndex, viewName );

          blockViews.Add( retView );

          // Add View parameters to thier parent block if not already added.
          Node[ ] t = retView.ParameterList;
          for ( int x = 0; x < t.Length; x++ )
          {
            if ( GetParameter( ( ( IFdaParameter )t[ x ] ).Index ) == null )
            {
              this.AddChild( t[ x ] );
            }
          }
        }
      }

      return retView;
    }

    public bool Scheduled
    {
      get
      {
        return ( this == null );
      }

      set
      {
      }
    }

    public TimeSpan MacroCycle
    {
      get { return new TimeSpan( 0 ); }
      set
      {
        if ( this != null )
        {
          value.Ticks.ToString( );
        }
      }
    }

    public void Deinstantiate( )
    {
    }
    #endregion
  }
}

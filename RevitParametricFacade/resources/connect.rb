# Pelvatra Connect for SketchUp: follows the Revit model that Pelvatra's Connect writes into
# %APPDATA%/Pelvatra/Connect (state.txt, su_<seq>.txt and su_<seq>_d.txt), one object per Revit
# element, and sends the open model back to Revit as to_revit.txt.
module PelvatraConnect
  # Loaded again (by hand, after SketchUp's own start), it keeps what it holds.
  BASE = File.join(ENV['APPDATA'].to_s, 'Pelvatra', 'Connect') unless const_defined?(:BASE, false)
  IN = 12.0 unless const_defined?(:IN, false) # the files are in Revit's feet, SketchUp works in inches

  @live = true if @live.nil?
  @seq ||= ''   # the snapshot the model holds
  @built ||= {} # Revit key => [entity, hash]
  @defs ||= {}  # definition key => component definition

  # Every second while live: the alive file, then whatever Revit wrote since.
  def self.tick
    return unless @live && File.directory?(BASE)
    File.write(File.join(BASE, 'alive_sketchup.txt'), "#{Time.now.to_i}\t#{@seq}\t3\n")
    state = File.join(BASE, 'state.txt')
    follow(File.read(state, encoding: 'UTF-8')[/^sketchup\t.*/]) if File.exist?(state)
  rescue StandardError => e
    puts "Pelvatra Connect: #{e.message}"
  end

  # A state line: app, seq, full file, delta file, the seq the delta builds on. A delta is taken
  # only on the snapshot it names; a receiver that missed one reads the full file.
  def self.follow(line)
    _, seq, full, delta, base = line.to_s.chomp.split("\t", -1)
    return if seq.to_s.empty? || seq == @seq
    if !delta.to_s.empty? && base == @seq && File.exist?(File.join(BASE, delta))
      take(File.join(BASE, delta), false)
    else
      take(File.join(BASE, full), true)
    end
    @seq = seq
  end

  # Builds the blocks of one file. A block whose hash is unchanged stays; a full file removes
  # what it no longer holds.
  def self.take(path, full)
    m = Sketchup.active_model
    m.start_operation('Pelvatra Connect', true)
    mats = {}
    seen = {}
    into = nil    # where the parts go
    waiting = nil # a block to make at its first part or instance
    pts = mat = nil
    File.foreach(path, encoding: 'UTF-8') do |line|
      l = line.chomp
      f = l.split(' ')
      case f[0]
      when 'M'
        name = l.split(' ', 7)[6].to_s
        mt = mats[f[1].to_i] = m.materials[name] || m.materials.add(name)
        mt.color = Sketchup::Color.new(f[2].to_i, f[3].to_i, f[4].to_i)
        mt.alpha = f[5].to_i / 255.0
      when 'MT'
        mt = mats[f[1].to_i]
        tex = l.split(' ', 5)[4].to_s
        if mt && File.exist?(tex)
          mt.texture = tex
          mt.texture.size = [f[2].to_f * IN, f[3].to_f * IN]
        end
      when 'C'
        into = waiting = nil
        next if @defs[f[1]] && @defs[f[1]].valid?
        into = (@defs[f[1]] = m.definitions.add(l.split(' ', 3)[2].to_s)).entities
      when 'E'
        into = waiting = nil
        seen[f[1]] = true
        old = @built[f[1]]
        next if old && old[1] == f[2] && old[0].valid?
        drop(f[1])
        layer, name = l.split(' ', 4)[3].to_s.split('|', 2)
        waiting = [f[1], f[2], layer, name.to_s]
      when 'P'
        into = place(m, m.entities.add_group, waiting).entities if waiting
        waiting = nil
        mat = mats[f[1].to_i]
        pts = f[3..-1].map(&:to_f).each_slice(3).map { |x, y, z| Geom::Point3d.new(x * IN, y * IN, z * IN) }
      when 'Q'
        next unless into
        mesh = Geom::PolygonMesh.new
        at = pts.map { |p| mesh.add_point(p) }
        f[1..-1].map(&:to_i).each_slice(3) { |a, b, c| mesh.add_polygon(at[a], at[b], at[c]) }
        into.add_faces_from_mesh(mesh, 0, mat)
      when 'I'
        next unless waiting && @defs[f[1]]
        t = f[2..13].map(&:to_f)
        tr = Geom::Transformation.new([t[0], t[4], t[8], 0, t[1], t[5], t[9], 0, t[2], t[6], t[10], 0,
                                       t[3] * IN, t[7] * IN, t[11] * IN, 1])
        place(m, m.entities.add_instance(@defs[f[1]], tr), waiting)
        waiting = nil
      when 'X'
        drop(f[1])
      end
    end
    @built.keys.each { |k| drop(k) unless seen[k] } if full
  ensure
    m.commit_operation if m
  end

  def self.place(m, e, block)
    key, hash, layer, name = block
    e.name = name
    e.layer = m.layers.add(layer)
    @built[key] = [e, hash]
    e
  end

  def self.drop(key)
    e = @built.delete(key)
    e[0].erase! if e && e[0].valid?
  end

  # Send to Revit: the open model as a scene file (feet), written under another name and then
  # renamed to to_revit.txt, which Revit takes whole.
  def self.send_to_revit
    m = Sketchup.active_model
    mats = {}
    defs = {}
    heads = []
    body = []
    m.entities.each_with_index do |e, i|
      tag = e.layer ? e.layer.name : ''
      if e.is_a?(Sketchup::Group)
        body << "O #{i + 1} group - #{e.name}|#{tag}" << matrix(e.transformation)
        tris(e.entities, Geom::Transformation.new, mats, body)
      elsif e.is_a?(Sketchup::ComponentInstance)
        d = e.definition
        unless defs[d]
          defs[d] = "d#{defs.size + 1}"
          heads << "D #{defs[d]} #{d.name}"
          tris(d.entities, Geom::Transformation.new, mats, heads)
        end
        body << "O #{i + 1} component #{defs[d]} #{e.name.empty? ? d.name : e.name}|#{tag}" << matrix(e.transformation)
      end
    end
    loose = []
    tris(m.entities.grep(Sketchup::Face), Geom::Transformation.new, mats, loose)
    body << 'O 0 group - Model|' unless loose.empty?
    lines = ["FR sketchup #{m.title}"]
    mats.each do |mt, i|
      c = mt.color
      lines << "M #{i} #{c.red} #{c.green} #{c.blue} #{(mt.alpha * 255).round} #{mt.name}"
      lines << "MT #{i} #{mt.texture.width / IN} #{mt.texture.height / IN} #{mt.texture.filename}" if mt.texture
    end
    tmp = File.join(BASE, 'to_revit.tmp')
    File.write(tmp, (lines + heads + body + loose).join("\n") + "\n")
    File.rename(tmp, File.join(BASE, 'to_revit.txt'))
  end

  # A placement as the scene's 3x4 rows, its move in feet.
  def self.matrix(tr)
    a = tr.to_a
    "X #{a[0]} #{a[4]} #{a[8]} #{a[12] / IN} #{a[1]} #{a[5]} #{a[9]} #{a[13] / IN} #{a[2]} #{a[6]} #{a[10]} #{a[14] / IN}"
  end

  # The faces under entities as triangle lines in feet; groups and components inside are taken in.
  def self.tris(ents, tr, mats, out)
    ents.each do |e|
      if e.is_a?(Sketchup::Face)
        k = e.material ? (mats[e.material] ||= mats.size) : -1
        mesh = e.mesh
        mesh.polygons.each do |poly|
          out << "T #{k} " + poly.map { |i| (tr * mesh.point_at(i.abs)).to_a.map { |v| (v / IN).round(6) }.join(' ') }.join(' ')
        end
      elsif e.is_a?(Sketchup::Group)
        tris(e.entities, tr * e.transformation, mats, out)
      elsif e.is_a?(Sketchup::ComponentInstance)
        tris(e.definition.entities, tr * e.transformation, mats, out)
      end
    end
  end

  unless @toolbar
    img = File.join(File.dirname(__FILE__), 'pelvatra_connect')
    live = UI::Command.new('Pelvatra Connect: live') { @live = !@live }
    live.small_icon = File.join(img, 'live16.png')
    live.large_icon = File.join(img, 'live32.png')
    live.tooltip = 'Follow the Revit model (on / off)'
    push = UI::Command.new('Send to Revit') { send_to_revit }
    push.small_icon = File.join(img, 'send16.png')
    push.large_icon = File.join(img, 'send32.png')
    push.tooltip = 'Send this model to Revit'
    @toolbar = UI::Toolbar.new('Pelvatra Connect')
    @toolbar.add_item(live)
    @toolbar.add_item(push)
    @toolbar.show
    UI.start_timer(1, true) { tick }
  end
end

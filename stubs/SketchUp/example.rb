# Example: the Pelvatra Connect plugin for SketchUp run in the stand-in (sketchup.rb here) on the
# exchange folder a Start Connect and then a Push wrote. It prints what the plugin built, replaced
# and removed, then presses Send to Revit.
#   ruby stubs/SketchUp/example.rb <AppData>/Pelvatra/Connect [pelvatra_connect.rb]
require_relative 'sketchup'

base = File.expand_path(ARGV[0])
ENV['APPDATA'] = File.dirname(File.dirname(base))
load(ARGV[1] || File.expand_path('../../RevitParametricFacade/resources/connect.rb', __dir__))
UI::Toolbar.all.each { |t| puts "toolbar #{t.name}: " + t.items.map { |c| "#{c.menu_text} (#{File.exist?(c.small_icon) ? 'icon' : 'no icon'})" }.join(', ') }

def step(title)
  names = -> { Sketchup.active_model.entities.map { |e| [e.name, e] }.to_h }
  before = names.call
  yield
  after = names.call
  puts "== #{title}: #{after.size} objects"
  after.each { |n, e| puts "#{before.key?(n) ? 'replaced' : 'built'} #{n}" unless before[n].equal?(e) }
  before.each_key { |n| puts "removed #{n}" unless after.key?(n) }
end

# SketchUp was open when the Start wrote its snapshot, the one the Push builds on: state.txt then
# named that full file alone.
prev = File.read(File.join(base, 'state.txt'))[/^sketchup\t.*/].to_s.split("\t", -1)[4].to_s
step('start') { PelvatraConnect.follow("sketchup\t#{prev}\tsu_#{prev}.txt\t\t") } unless prev.empty?
step('push') { UI.timers.each(&:call) }
puts "alive: #{File.read(File.join(base, 'alive_sketchup.txt')).inspect}"
UI::Toolbar.all.flat_map(&:items).find { |c| c.menu_text == 'Send to Revit' }.proc.call
sent = File.readlines(File.join(base, 'to_revit.txt'))
puts "sent to_revit.txt: #{sent.count { |l| l.start_with?('O ') }} objects, #{sent.count { |l| l.start_with?('T ') }} triangles"
